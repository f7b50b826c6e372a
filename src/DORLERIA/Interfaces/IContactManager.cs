namespace DORLERIA.Interfaces
{
    public interface IContactManager
    {
    }
}
