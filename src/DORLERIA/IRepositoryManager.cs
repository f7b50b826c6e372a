namespace DORLERIA
{
    public interface IRepositoryManager
    {
    }
}
