using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Repositories.Data;

namespace DORLERIA.Repositories
{
    /// <summary>Asks a repository for the status of the session with it.</summary>
    public interface IRepositoryStatusInquiry
    {
        /// <summary>The session status; a failure is reported in the result, not thrown.</summary>
        Task<RepositorySessionStatus> GetStatus(IEnumerable<string> actions = null);
    }
}
