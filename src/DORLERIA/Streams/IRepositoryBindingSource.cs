/*
 * Supplies a RepositoryLocatorList through GetRepositories.
 */
namespace DORLERIA.Streams
{
    public interface IRepositoryBindingSource
    {
        RepositoryLocatorList GetRepositories();
    }
}
