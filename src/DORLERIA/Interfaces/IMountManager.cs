namespace DORLERIA.Interfaces
{
    public interface IMountManager
    {
    }
}
