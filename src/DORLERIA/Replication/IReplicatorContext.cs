using System;

using DORLERIA.Security;

using Security.Context;

namespace DORLERIA.Replication
{
    /// <summary>
    /// What a replication task sees of its replicator: the collection, the repository and credential it replicates
    /// with, and the collection's protection keys.
    /// </summary>
    public interface IReplicatorContext
    {
        string CollectionURI { get; }

        byte[] CollectionKey { get; }

        ICollectionSecurity COLSEC { get; }

        bool IsPublic { get; }

        IRepositoryLocator Repository { get; }

        ISecurityContext Security { get; }

        IServiceProvider WSBUS { get; }

        /// <summary>
        /// True once at least one protection key was registered.
        /// </summary>
        bool IsCPKAvailable { get; }

        void RegisterCPK(CollectionProtectionKeySet keyset);

        /// <summary>
        /// The key named <paramref name="keyid"/>; the newest key for null; null when unknown.
        /// </summary>
        ICollectionProtectionKey LookupCPK(string keyid);
    }
}
