using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Publications;
using DORLERIA.Replication.Abstract;
using DORLERIA.Replication.Data;
using DORLERIA.Streams.Data;
using DORLERIA.Repositories.Data;
using DORLERIA.Publications.Data;
using Common;
using Security.Interfaces;

namespace DORLERIA.Replication.IO
{
    /// <summary>
    /// Instances of the <see cref="ReplicationAttachTask"/> class provide a task encapsulating the operation of upload
    /// and publication of replicated binary stream attachments.
    /// </summary>
    internal class ReplicationAttachTask : ReplicationTask<ReplicationResult>
    {
        /// <summary>
        /// Return the retention policy for the upload/publication request.
        /// </summary>
        protected RepositoryRetentionParameters Retention { get; }

        /// <summary>
        /// The associated replication status in the form of a <see cref="StreamReplicationStatus"/> instance.
        /// </summary>
        protected StreamReplicationStatus Status { get; }
        /// <summary>
        /// Initializes a new instance of the <see cref="ReplicationAttachTask"/> class.
        /// </summary>
        /// <param name="rc">the replication context</param>
        /// <param name="status">the stream replication status</param>
        /// <param name="retention">the retention policy</param>
        public ReplicationAttachTask(IReplicatorContext rc, StreamReplicationStatus status,
            RepositoryRetentionParameters retention=null) : base(rc)
        { 
            Status = status;
            Retention = retention;
        }

        public override void Begin()
        {
            // The work runs on its own and Complete reports any fault; Begin returns before the
            // publication is written.
            Work().ContinueWith(Complete);
        }

        protected override bool Verbose => base.Verbose || ClassTrace.IsTraceEnabled(typeof(ReplicationAttachTask));

        private async Task Work()
        {
            string keyid = null;

            Repository.GetRepositoryService(out IPublicationService publisher, Security);

            // GetProtection may set keyid, which the factory needs, so this must run before the
            // factory is built.
            ISecurityProtocolProtection protection = GetProtection(ref keyid);
            PublicationFactory prfactory = new PublicationFactory(protection, keyid);
            PublicationWriteParameters wp = prfactory.GetPublicationWriteParameters(Status);

            // The publication is anchored to the collection key; the pull side reads by this same
            // anchor key.
            wp.Anchors = new[] { RC.CollectionKey }.ToList();
            wp.Readers = new List<string>();
            // The collection URI is always a reader; "public" is added only for collections whose
            // security is public.
            wp.Readers.Add(RC.CollectionURI);
            wp.Retention = Retention;
            if (RC.IsPublic)        // is collection security public?
            {
                wp.Readers.Add("public");
            }

            // Faults from the write surface through the task's exception in Complete; the returned
            // result is not used.
            PublicationResult pr = await publisher.Write(wp);
        }

        private void Complete(Task t)
        {
            SetComplete(t.Exception);
        }
    }
}
