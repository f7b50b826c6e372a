using System;
using System.Threading.Tasks;
using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using Security.Context;

namespace DORLERIA.Collections
{
    /// <summary>A collection mounted (or being mounted) into a workspace.</summary>
    public interface ICollectionManagerEntry : ICollectionHost
    {
        bool IsLocal { get; }
        ISecurityContext Author { get; }
        CollectionCachingStatus CachingStatus { get; }
        string FileName { get; }
        IFileSystemProjector FS { get; }
        int ID { get; }
        bool IsDefaultApplication { get; }
        bool IsDefaultDocument { get; }
        bool IsDeletePending { get; }
        bool IsHidden { get; }
        bool IsInventory { get; }
        bool IsReady { get; }
        bool IsMounting { get; }
        bool IsPersistent { get; }
        bool IsReplicationSupported { get; }
        bool IsWritable { get; }
        IPublicationManifest Manifest { get; }
        IRepositoryLocator MasterRepository { get; }
        CollectionMountParameters Parameters { get; }
        string[] PresentationPath { get; }
        IFileSystemReplication Replication { get; }
        ISecurityContext Security { get; }
        CollectionMountStatus Status { get; }
        Uri URI { get; }
        bool UseAggregation { get; }
        string UserName { get; }
        Task<IFileSystemProjector> AcquireAsync(bool synchronize);
        Task UnMount();
    }
}
