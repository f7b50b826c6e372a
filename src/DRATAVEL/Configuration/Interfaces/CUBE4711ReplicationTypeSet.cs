/*
 * Lists the replication record types, including header, trailer, content stream and binding
 * records and the backup file header, as a plain ITypeSet. It is reached as a nested set from the
 * interface type set and is also named as a type in the common set.
 */
using System;
using System.Collections.Generic;
using Common;
using DRATAVEL.Replication;
using DRATAVEL.Replication.Data;

namespace DRATAVEL.Configuration.Interfaces
{
    public class CUBE4711ReplicationTypeSet : ITypeSet
    {
        #region Type Collection

        /// <summary>
        /// This is the effective type collection. Do not delete.
        /// </summary>
        private static readonly Type[] _types =
        {
            typeof(AnchorReplicationRecord), // 4922
            typeof(AccessControlReplicationRecord), 
            typeof(AttachmentReplicationRecord), 
            typeof(CertificateReplicationRecord), 
            typeof(PolicyReplicationRecord), 
            typeof(ContentReplicationRecord),
            typeof(ReplicationHeader), 
            typeof(ReplicationTrailer), 
            typeof(RetentionReplicationRecord), 
            typeof(SignatureReplicationRecord),

            // CUBE4803
            typeof(ContentStreamRecord), 
            typeof(ContentBindingRecord),

            // CUBE5070
            typeof(BackupFileHeader),
        };

        /// <summary>
        /// Returns the shared static array, not a copy, so every call yields the same instance in
        /// declared order.
        /// </summary>
        public IEnumerable<Type> GetTypes()
        {
            return _types;
        }

        #endregion
    }
}
