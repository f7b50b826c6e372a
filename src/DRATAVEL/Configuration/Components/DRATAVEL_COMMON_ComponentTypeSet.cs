/*
 * Lists, in one private static array, the types that make up the common component, grouped by
 * network, job processing, replication, security and configuration. The array is filled once, when
 * the class is first initialized. Several entries also appear in other type sets, such as
 * StatusRequest, StatusResponse, SessionStatus, NodeStatus and ReplicationReadResult in the
 * interface type set. CUBE4711ReplicationTypeSet is listed here as a type, while the interface
 * type set creates an instance of it.
 */
using System;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Exceptions;
using DRATAVEL.Extensions;
using DRATAVEL.Network;
using DRATAVEL.Publisher;
using DRATAVEL.Replication;
using DRATAVEL.Security;
using DRATAVEL.Setup;
using DRATAVEL.Configuration.Interfaces;

namespace DRATAVEL.Configuration.Components
{
    /// <summary>
    /// The class has no instance members and no method that returns _types. Adding a type only
    /// needs a new typeof entry in the array, and entries are kept in the order written.
    /// </summary>
    public class DRATAVEL_COMMON_ComponentTypeSet
    {
        #region Type Collection

        /// <summary>
        /// This is the effective type collection. Do not delete.
        /// </summary>
        private static readonly Type[] _types =
        {
#region Network
            typeof(IDRATAVELDA),
            typeof(ICUBE4365Client),
            typeof(CUBEClientExtensions),
            typeof(Serialization.SerializationIdentifiers),
            typeof(Serialization.StreamKeySetSerializer),
            typeof(AttachmentSignatureException),
            typeof(AttachmentSignatureFormatter),
            typeof(X509AttachmentSigner),
            typeof(IAuthorizationTicket),
            typeof(AuthorizationTicket),
            typeof(AuthRequestParameters),
            typeof(AuthTokenData),
            typeof(CertificateData),
            typeof(NodeStatus),
            typeof(JobDisposition),
            typeof(StatusRequest),
            typeof(StatusResponse),
            typeof(SessionStatus),
            typeof(PutParameters),
            typeof(PutResponse),
            typeof(GetParameters),
            typeof(CubeHttpClient),
            typeof(PolicyNameConverter),
            typeof(CubeDatabaseException),
            typeof(DRATAVELTraceFlag),
            typeof(ReplicationRecord),
            typeof(ReplicationReadParameters),
            typeof(ReplicationWriteParameters),
            typeof(ReplicationReadResult),
            typeof(ReplicationRecordExtensions),
            typeof(INotificationListener),
            typeof(INotificationReceiver),
            typeof(INotificationManager),
#endregion

#region Job Processing
            typeof(JobParameters),
#endregion

            typeof(IStorageBackupFile),
            typeof(AccessTokenSource),
            typeof(IReplicationTarget),
            typeof(IReplicationSource),

            // CUBE4711
            typeof(CUBE4711ReplicationTypeSet),

            typeof(IReplicationWriter),
            typeof(IReplicationReader),
            typeof(ConsensusReplicationStatus),
            typeof(PermissionLevel),
            typeof(PermissionRecord),

            // CUBE72Q
            typeof(ContentBinding),
            typeof(CapacityConverter),

            typeof(ICUBE4981PublisherService),
            typeof(DRATAVELSettings),
            typeof(IRepositoryConfigurator), // CUBE5004

            typeof(CUBEConfigurationParameters), // CUBE5030
            typeof(CUBECertificateExtensions),
            typeof(CUBEConfigurationExtensions), // CUBE5079

            typeof(AttachmentAccessConverter), // CUBE5131/2

            // CUBE#5070
            typeof(BackupFormatException),
        };
        #endregion
    }
}
