using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Repositories.Data;

namespace DORLERIA.Repositories
{
    /// <summary>Watches the repositories a workspace knows of and reports their status.</summary>
    public interface IRepositoryMonitor
    {
        /// <summary>Starts watching a repository.</summary>
        void Enlist(IRepositoryLocator repository);
        /// <summary>Starts watching several repositories.</summary>
        void Enlist(IEnumerable<IRepositoryLocator> locators);
        /// <summary>The status of a repository; with nocache it is asked again.</summary>
        Task<RepositoryMonitorStatus> GetMonitorStatus(IRepositoryLocator repository, bool nocache = false);
        /// <summary>The status of every watched repository matching the parameters.</summary>
        Task<RepositoryMonitorStatus[]> ReadMonitors(RepositoryMonitorQueryParameters p = null);
    }
}
