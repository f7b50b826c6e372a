using System.Threading.Tasks;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using Security.Context;

namespace DORLERIA
{
    /// <summary>Names a local or remote repository and gives access to its services.</summary>
    public interface IRepositoryLocator
    {
        /// <summary>Normalised location (URI) of the repository.</summary>
        string Location { get; }
        /// <summary>Host name of the repository.</summary>
        string HostName { get; }
        /// <summary>True while the connection, if any, is open.</summary>
        bool IsConnected { get; }
        /// <summary>Maximum length of content that can be imported inline.</summary>
        int MaximumInlineContentLength { get; }
        /// <summary>Maximum size of a block-oriented fragment instruction.</summary>
        int MaximumFragmentLength { get; }
        /// <summary>Gets a service object that wraps communication with the repository.</summary>
        void GetRepositoryService<T>(out T result, IRepositoryAccessContext rac) where T : class;
        /// <summary>Gets a service object that wraps communication with the repository.</summary>
        void GetRepositoryService<T>(out T result, ISecurityContext security) where T : class;
        /// <summary>Gets the status of the repository.</summary>
        Task<RepositorySessionStatus> GetStatus(ISecurityContext security, params string[] actions);
        /// <summary>Gets the value of a property of the repository.</summary>
        Task<T> GetProperty<T>(ISecurityContext security, string propname = null);
        /// <summary>Clears all property and status caches.</summary>
        void Clear();
    }
}
