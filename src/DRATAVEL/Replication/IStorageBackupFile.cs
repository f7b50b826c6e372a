using System;

using DRATAVEL.Replication.Data;

namespace DRATAVEL.Replication
{
    /// <summary>
    /// A backup of a repository's storage: whether it is there, its replication header and the
    /// time of the last replicated record it holds.
    /// </summary>
    public interface IStorageBackupFile
    {
        bool IsAvailable { get; }
        ReplicationHeader Header { get; }
        DateTime LastRTS { get; }
    }
}
