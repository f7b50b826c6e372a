using System.Collections.Generic;

namespace DORLERIA.Replication.Data
{
    /// <summary>
    /// Provides a component that stores information about the state of collections and their replication.
    /// </summary>
    public class CollectionReplicationStatus
    {
        /// <summary>
        /// Gets or sets the collection URI.
        /// </summary>
        public string CollectionURI;

        /// <summary>
        /// Gets the set of publishers for this replicated collection
        /// </summary>
        public List<CollectionPublisherStatus> Publications;
    }
}
