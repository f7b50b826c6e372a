namespace DORLERIA.Repositories
{
    public interface IRepositoryPreferences
    {
    }
}
