using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Manifest
{
    /// <summary>Caches manifests per path.</summary>
    public interface IManifestCache
    {
        /// <summary>Gets (reading if needed) the manifest entry of a path.</summary>
        Task<IManifestEntry> GetEntry(IEnumerable<string> path);
        /// <summary>Drops the cached entries of a path, and of its descendants when recurse is set.</summary>
        void Invalidate(IEnumerable<string> path, bool recurse);
        /// <summary>Registers the tree that manifests below a path are read from.</summary>
        void RegisterSource(IManifestSource source, IEnumerable<string> path = null);
    }
}
