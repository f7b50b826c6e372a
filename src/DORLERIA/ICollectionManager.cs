using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Namespaces;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Security;
using Security.Context;

namespace DORLERIA
{
    /// <summary>A workspace: one tree of mounted collections, read and written by path.</summary>
    public interface ICollectionManager : INamespaceIO, ICollectionManagerBase, System.IServiceProvider
    {
        /// <summary>The application collection mounted as the default application.</summary>
        ICollectionManagerEntry ActiveApplication { get; }
        /// <summary>The certificate manager of the workspace.</summary>
        ICertificateManager Certificates { get; }
        /// <summary>The security context collections are mounted with by default.</summary>
        ISecurityContext DefaultSecurity { get; set; }
        /// <summary>The user name of the default security context, or "anonymous".</summary>
        string DefaultUserName { get; }
        /// <summary>Path of the default document.</summary>
        string[] DefaultDocument { get; }
        /// <summary>Directory new containers are created in.</summary>
        string DefaultContainerDirectory { get; set; }
        /// <summary>The repository collections are stored in by default.</summary>
        IRepositoryLocator DefaultRepository { get; set; }
        /// <summary>All collection entries, shown or hidden.</summary>
        IEnumerable<ICollectionManagerEntry> Entries { get; }
        /// <summary>True when the default user logs in by itself.</summary>
        bool IsAutoLoginEnabled { get; set; }
        /// <summary>The manifest cache of the workspace.</summary>
        IManifestCache ManifestCache { get; }
        /// <summary>The message spooler, if any.</summary>
        IMessageSpooler Messages { get; }
        /// <summary>The protection service of the workspace.</summary>
        IAONProtectionService Protection { get; }
        /// <summary>The repositories the workspace watches.</summary>
        IRepositoryMonitor Repositories { get; }
        /// <summary>The trust monitor of the workspace.</summary>
        ITrustMonitor Trust { get; }
        /// <summary>True once the workspace was disposed.</summary>
        bool WasDisposed { get; }
        /// <summary>Raised when the tree changes (mounts, unmounts, writes).</summary>
        event NamespaceEventHandler CollectionChanged;

        /// <summary>Mounts a collection.</summary>
        Task<ICollectionManagerEntry> Mount(string colluri, CollectionMountParameters parameters = null);
        /// <summary>Mounts the collections of mount tables.</summary>
        Task<MountTableResult[]> Mount(MountTable[] tables);
        /// <summary>The collections shown in the tree.</summary>
        IEnumerable<ICollectionManagerEntry> GetCollections();
        /// <summary>Gets the node of a path and the collection that holds it.</summary>
        Change GetStats(out ICollectionManagerEntry container, IEnumerable<string> path = null);
        /// <summary>Opens a file for reading.</summary>
        Stream OpenRead(IEnumerable<string> path = null);
        /// <summary>Opens a file.</summary>
        Task<Stream> OpenFile(IEnumerable<string> path, FileOpenParameters parameters = null);
        /// <summary>Gets the entry of a collection URI.</summary>
        ICollectionManagerEntry OpenCollectionURI(string colluri);
        /// <summary>Gets the collection mounted at (or, with ancestor, above) a path.</summary>
        ICollectionManagerEntry OpenCollection(IEnumerable<string> path, bool ancestor = false);
        /// <summary>Unmounts the collection mounted at a path.</summary>
        Task<bool> UnMount(string filename);
        /// <summary>Unmounts the collection mounted at a path.</summary>
        Task<bool> UnMount(IEnumerable<string> path);
        /// <summary>Unmounts a collection.</summary>
        Task<bool> UnMount(ICollectionManagerEntry argument);
        /// <summary>Requests a lock on a path.</summary>
        ILockWaiter Lock(IEnumerable<string> path, LockParameters parameters);
        /// <summary>Releases the lock with the given token.</summary>
        void Unlock(IEnumerable<string> path, string token);
        /// <summary>Marks a locked path deleted.</summary>
        void SetDeleted(IEnumerable<string> path);
        /// <summary>Gets the lock entry of a path.</summary>
        ILockEntry GetLockEntry(IEnumerable<string> path);
        /// <summary>All lock entries.</summary>
        IEnumerable<ILockEntry> GetLockEntries();
        /// <summary>True when the lock with the given token is held.</summary>
        bool IsLockAcquired(string token);
    }
}
