using System.Threading.Tasks;

using DORLERIA.Manifest;

namespace DORLERIA.Security
{
    /// <summary>
    /// Caches the trusted manifests (users, repositories) by their publication identifier.
    /// </summary>
    public interface ITrustMonitor
    {
        /// <summary>
        /// The cached trust entry of <paramref name="pid"/>, or null.
        /// </summary>
        IManifestEntry TryLookup(string pid);

        /// <summary>
        /// The trust entry of <paramref name="pid"/> in <paramref name="relation"/>, from the cache or from the
        /// publication it refers to.
        /// </summary>
        Task<IManifestEntry> Lookup(string pid, TrustRelation relation);

        /// <summary>
        /// Adds or updates an entry.
        /// </summary>
        bool Register(IManifestEntry mentry);

        void Invalidate(string pid);

        void Clear();
    }
}
