namespace DORLERIA.Interfaces
{
    public interface IInterchange
    {
    }
}
