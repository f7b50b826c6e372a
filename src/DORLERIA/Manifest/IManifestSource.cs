using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DORLERIA.Changes;

namespace DORLERIA.Manifest
{
    /// <summary>A tree from which manifests and their content can be read.</summary>
    public interface IManifestSource
    {
        /// <summary>Reads the change-set (the directory listing) at the given path.</summary>
        Task<ChangeSet> ReadChangeSet(string[] path);
        /// <summary>Opens the content of the file at the given path.</summary>
        Task<Stream> ReadContent(IEnumerable<string> path);
    }
}
