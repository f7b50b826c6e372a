namespace DORLERIA.Repositories
{
    public interface IRepositoryMonitor
    {
    }
}
