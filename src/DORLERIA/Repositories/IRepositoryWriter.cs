namespace DORLERIA.Repositories
{
    public interface IRepositoryWriter
    {
    }
}
