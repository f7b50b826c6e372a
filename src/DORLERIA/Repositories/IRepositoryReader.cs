namespace DORLERIA.Repositories
{
    public interface IRepositoryReader
    {
    }
}
