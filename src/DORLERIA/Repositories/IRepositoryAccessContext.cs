namespace DORLERIA.Repositories
{
    public interface IRepositoryAccessContext
    {
    }
}
