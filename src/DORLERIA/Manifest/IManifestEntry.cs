using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DORLERIA.Changes;

namespace DORLERIA.Manifest
{
    /// <summary>A cached manifest of a path: the manifest, the listing it was read from and its own node.</summary>
    public interface IManifestEntry
    {
        /// <summary>The listing of the directory that holds the manifest.</summary>
        ChangeSet ChangeSet { get; }
        /// <summary>The owning service provider.</summary>
        IServiceProvider Parent { get; }
        /// <summary>The path of the entry.</summary>
        string[] Path { get; }
        /// <summary>The parsed manifest, or null.</summary>
        IPublicationManifest Manifest { get; }
        /// <summary>The node of the path itself.</summary>
        Change Self { get; }
        /// <summary>The tree the manifest was read from.</summary>
        IManifestSource Source { get; }
        /// <summary>True once the entry was discarded from the cache.</summary>
        bool WasDiscarded { get; }
        /// <summary>Completes once the entry is read.</summary>
        Task IsReady();
        /// <summary>Opens a file below the entry's path.</summary>
        Task<Stream> ReadContent(IEnumerable<string> relativepath);
        /// <summary>Marks the entry as discarded.</summary>
        void Discard();
    }
}
