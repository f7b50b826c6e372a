/*
 * Describes the interface component as a composite type set. GetAdditionalTypes returns the static
 * array of request, response, status and parameter types. GetTypeSets yields the nested
 * CUBE4711ReplicationTypeSet. GetTypes hands this object to CompositeTypeSetHelper, which builds
 * the full list from those members.
 */
using System;
using System.Collections.Generic;
using DRATAVEL.Configuration.Interfaces;
using Common;
using DRATAVEL.Data;

namespace DRATAVEL.Configuration
{
    class DRATAVEL_InterfaceTypeSet : ICompositeTypeSet
    {
        /// <summary>
        /// Returns the same string literal on every call; it is static, so it is not part of
        /// ICompositeTypeSet.
        /// </summary>
        public static string InterfaceVersion => "2.0.5137";

        #region Type Collection

        /// <summary>
        /// Returns the types in this component.
        /// </summary>
        public IEnumerable<Type> GetTypes()
        {
            // The helper receives this instance, so what it gathers depends on GetAdditionalTypes
            // and GetTypeSets.
            return CompositeTypeSetHelper.GetAllTypes(this);
        }

        public IEnumerable<Type> GetAdditionalTypes()
        {
            // Returns the shared static array itself, in declared order and with repeats kept;
            // AccessControlEntry is listed twice.
            return _types;
        }

        /// <summary>
        /// Several types here, such as StatusRequest, SessionStatus, NodeStatus and
        /// ReplicationReadResult, are also listed in the common component set.
        /// </summary>
        private static readonly Type[] _types =
        {
            typeof(AttachParameters),
            typeof(AttachmentAccessControl),
            typeof(AccessControlEntry),
            typeof(AttachmentSignature),
            typeof(AttachResult),
            typeof(AttachRequest),
            typeof(AttachResponse),
            typeof(QueryRequest),
            typeof(QueryResponse),
            typeof(StatusRequest),
            typeof(StatusResponse),
            typeof(RetentionRequest),
            typeof(RetentionResponse),
            typeof(ManifestRequest),
            typeof(ManifestResponse),
            typeof(RetentionParameters),
            typeof(RetentionResult),
            typeof(RetentionStatus),
            typeof(QueryParameters),

            typeof(RepositoryStatus),
            typeof(RepositoryCertificateStatus),
            typeof(StorageStatus),
            typeof(SessionStatus),
            typeof(RetentionPolicyStatus),
            typeof(StreamKeySet),
            typeof(ServerStatus),
            typeof(SubscriptionDisposition),
            typeof(SubscriptionStatus),
            typeof(SubscribeRequest),
            typeof(SubscribeResponse),
            typeof(NotificationRecipient),
            typeof(NotificationControl),
            typeof(NotificationIndication),
            typeof(BackupStatus),
            typeof(ContentContainerKind),
            typeof(ContentContainerStatus),

            typeof(PullParameters),
            typeof(PullResult),
            typeof(PushRequest),
            typeof(PushResult),
            typeof(DRATAVEL.Replication.ReplicationReadResult), // CUBE4711
            typeof(ContentTrackerSummary),
            typeof(ErrorIndication),
            typeof(ErrorStatusCode),
            typeof(NodeStatus),
            typeof(AttachParameterCollection), // CUBE5135
            typeof(AttachResultCollection),

            // CUBE5137
            typeof(ControlRequest),
            typeof(ControlResponse),
            typeof(QuotaRequest),
            typeof(QuotaResponse),
            typeof(AccessControlEntry),
            typeof(AccessControlResult),
            typeof(AccessControlRecord),
            typeof(HeadParameters),
            typeof(HeadResponse),
            typeof(PublisherRequest),
            typeof(PublisherResponse),

            typeof(RetentionStreamStatus),
        };

        public IEnumerable<ITypeSet> GetTypeSets()
        {
            // Being an iterator, this creates a new nested type set on each enumeration, not once
            // per instance.
            yield return new CUBE4711ReplicationTypeSet();
        }

        #endregion
    }
}
