using System;
using System.Threading.Tasks;

using DORLERIA.Replication.Data;

namespace DORLERIA.Replication
{
    /// <summary>
    /// Replicates one collection with one repository: binds it, pushes and pulls its change-sets as publications.
    /// </summary>
    public interface IReplicator
        : IDisposable
    {
        /// <summary>
        /// Whether binding may create the collection in the repository.
        /// </summary>
        bool AllowCreate { get; set; }

        Task<CollectionPublisherStatus> BindAsync();

        Task<CollectionPublisherStatus> SetupAsync();

        Task<ReplicationResult> PushAsync();

        Task<ReplicationResult> PullAsync();

        Task SetManifest(IPublicationManifest manifest);

        ReplicatorState GetReplicatorState();

        Task Close();
    }
}
