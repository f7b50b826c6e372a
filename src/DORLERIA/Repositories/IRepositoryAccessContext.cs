using Security.Context;

namespace DORLERIA.Repositories
{
    /// <summary>The caller's context for access to a repository service.</summary>
    public interface IRepositoryAccessContext
    {
        /// <summary>Security context of the caller.</summary>
        ISecurityContext Security { get; }
    }
}
