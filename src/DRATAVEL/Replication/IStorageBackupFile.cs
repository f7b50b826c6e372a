using System;

using DRATAVEL.Replication.Data;

namespace DRATAVEL.Replication
{
    /// <summary>
    /// A backup of a repository's storage: its replication header and the time of the last
    /// replicated record it holds.
    /// </summary>
    public interface IStorageBackupFile
    {
        ReplicationHeader Header { get; }
        DateTime LastRTS { get; }
    }
}
