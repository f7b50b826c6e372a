/*
 * Lists the replication and backup types: the writer and reader, backup file and operations, file
 * container, backup jobs and the certificate cache interface.
 */
using System;
using DRATAVEL.Replication;
using DRATAVEL.Replication.Jobs;
using DRATAVEL.Replication.Targets;
using DRATAVEL.Security;

namespace DRATAVEL.Configuration.Components
{
    /// <summary>
    /// The array is private and static, and this class has no member that returns it.
    /// </summary>
    class DRATAVEL_REPLICATION_ComponentTypeSet
    {
        #region Type Collection

        /// <summary>
        /// This is the effective type collection. Do not delete.
        /// </summary>
        private static readonly Type[] _types =
        {
            typeof(IRepositoryCertificateCache),
            typeof(CUBE4456ReplicationWriter),
            typeof(CUBE4456ReplicationReader),
            typeof(CUBE4711BackupFile),
            typeof(BackupOperations),
            typeof(FileReplicationContainer),
            typeof(BackupReplicationJob),
            typeof(BackupTriggerJob),
        };
        #endregion
    }
}
