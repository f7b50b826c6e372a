using System.Threading.Tasks;
using DORLERIA.Repositories.Data;

namespace DORLERIA.Repositories
{
    /// <summary>The user's per-repository settings (search priority and the like), kept in the inventory.</summary>
    public interface IRepositoryPreferences
    {
        /// <summary>The settings matching the query (all of them when null).</summary>
        Task<RepositorySettings[]> GetSettings(RepositoryQuery query = null);
        /// <summary>The settings of one repository.</summary>
        Task<RepositorySettings> GetSettings(IRepositoryLocator repository);
        /// <summary>The repositories to search, in priority order.</summary>
        Task<IRepositoryLocator[]> GetSearchRepositories();
        /// <summary>Sets the search priority of a repository.</summary>
        Task SetSearchPriority(IRepositoryLocator repository, int priority);
        /// <summary>Writes one setting of a repository.</summary>
        Task WriteSettings(IRepositoryLocator repository, string settingkey, object value);
        /// <summary>Updates the settings from a session or monitor status.</summary>
        Task Update(object argument);
        /// <summary>Writes the preferences to their file.</summary>
        Task Save();
    }
}
