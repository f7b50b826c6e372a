namespace DORLERIA.Interfaces
{
    public interface IChangeSetStore
    {
    }
}
