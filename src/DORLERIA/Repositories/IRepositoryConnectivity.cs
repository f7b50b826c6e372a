namespace DORLERIA.Repositories
{
    /// <summary>Checks that a repository can be reached.</summary>
    public interface IRepositoryConnectivity
    {
        /// <summary>Blocks until the repository answers; throws when it cannot be reached.</summary>
        void CheckConnectivity();
    }
}
