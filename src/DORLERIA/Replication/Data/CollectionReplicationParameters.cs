using DORLERIA.Streams;
using System;
using Security.Interfaces;
using Security.Certificates;

namespace DORLERIA.Replication.Data
{
    /// <summary>
    /// Defines a component used to configure replication in one DORLERIA collection
    /// </summary>
    public class CollectionReplicationParameters
    {
        /// <summary>
        /// Gets or sets the repository locator.
        /// </summary>
        public IRepositoryLocator Repository;

        /// <summary>
        /// Gets or sets the security context.
        /// </summary>
        public global::Security.Context.ISecurityContext Security;

        /// <summary>
        /// Gets or sets the WSBUS maintaining contextual services
        /// </summary>
        public IServiceProvider WSBUS;

        /// <summary>
        /// Gets or sets a value indicating whether to use aggregation.
        /// </summary>
        public bool UseAggregation;
    }
}
