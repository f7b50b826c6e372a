using System;
using System.Collections.Generic;

namespace DORLERIA.Replication.Data
{
    /// <summary>
    /// Specifies the collection manifest to be published to collection readers
    /// </summary>
    public class CollectionManifestPublication
    {
        /// <summary>
        /// Gets or sets the Collection URI of the collection.
        /// </summary>
        public string CollectionURI;

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        public string DisplayName;

        /// <summary>
        /// Gets or sets the repository associated with this collection.
        /// </summary>
        public List<string> Repositories;

        /// <summary>
        /// Gets or sets the timestamp of the publication.
        /// </summary>
        public DateTime PublicationTime;
 
        /// <summary>
        /// Binds this collection to a witness repository by URL
        /// </summary>
        /// <param name="uri">the witness URL</param>
        /// <returns>this repository binding</returns>
        public CollectionManifestPublication WithRepositoryBinding(string uri)
        {
            // The list is created on first binding; repeated calls add duplicates rather than
            // replacing.
            Repositories = Repositories ?? new List<string>();
            Repositories.Add(uri);
            return this;
        }
    }
}
