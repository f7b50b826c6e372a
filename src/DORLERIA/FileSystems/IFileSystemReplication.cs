using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Replication.Data;
using DORLERIA.Streams;

namespace DORLERIA.FileSystems
{
    /// <summary>A file system whose change-sets are replicated to and from repositories.</summary>
    public interface IFileSystemReplication
    {
        /// <summary>The replication state of the collection and of each of its publications.</summary>
        CollectionReplicationStatus GetReplicationStatus();
        /// <summary>The repositories the collection is bound to.</summary>
        RepositoryLocatorList RepositoryBindings { get; }
        /// <summary>Pushes local change-sets to a repository.</summary>
        Task PushAsync(IRepositoryLocator repository);
        /// <summary>Pulls change-sets from a repository.</summary>
        Task PullAsync(IRepositoryLocator repository);
        /// <summary>Pushes local change-sets to a repository (the default one when null), waiting for completion.</summary>
        void Push(IRepositoryLocator repository);
        /// <summary>Pulls change-sets from a repository, waiting for completion.</summary>
        void Pull(IRepositoryLocator repository);
        /// <summary>Binds the collection to a repository and returns its publisher status there.</summary>
        Task<CollectionPublisherStatus> BindToRepositoryAsync(IRepositoryLocator repository, ReplicationBindParameters parameters = null);
        /// <summary>Binds to the given repositories (all known ones when null) and synchronizes with them.</summary>
        Task SynchronizeAsync(IEnumerable<string> uris, bool allowcreate = false);
        /// <summary>Sends again what is waiting for transmission.</summary>
        Task Retransmit();
        /// <summary>Stops replication and releases the file system.</summary>
        void UnMount();
    }
}
