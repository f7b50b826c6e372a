using System;

namespace DORLERIA.Replication.Data
{
    /// <summary>
    /// Class CollectionPublisherStatus.
    /// </summary>
    public class CollectionPublisherStatus
    {

        /// <summary>
        /// Gets or sets the collection URI.
        /// </summary>
        public string CollectionURI;

        /// <summary>
        /// Gets or sets the repository URI.
        /// </summary>
        public string RepositoryURI;

        /// <summary>
        /// The replication manager instance key
        /// </summary>
        public byte[] InstanceKey;

        /// <summary>
        /// Gets or sets the last replicated RTS.
        /// </summary>
        public DateTime LastReplicatedRTS;

        /// <summary>
        /// Gets or sets the last change RTS.
        /// </summary>
        public DateTime LastChangeRTS;


        /// <summary>
        /// Gets or sets the last received aggregate timestamp.
        /// </summary>
        public DateTime LastReceivedAT;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is enabled.
        /// </summary>
        public bool IsEnabled;

        /// <summary>
        /// Gets or sets the error message, if any.
        /// </summary>
        public string ErrorMessage;

        /// <summary>
        /// Gets or sets the current replication state.
        /// </summary>
        public ReplicatorState State;

    }
}
