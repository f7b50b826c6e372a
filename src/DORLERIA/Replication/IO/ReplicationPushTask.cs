using DORLERIA.Streams.Data;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Replication.Data;
using DORLERIA.Streams;
using DORLERIA.Replication.Abstract;
using DORLERIA.Streams.IO;
using System;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Diagnostics;
using Common;
using System.Linq;
using DORLERIA.Publications.Data;

namespace DORLERIA.Replication.IO
{
    /// <summary>
    /// Instances of the <see cref="ReplicationPushTask"/> manage uploading of a batch
    /// of stream artifacts to be published in the local repository.
    /// </summary>
    internal class ReplicationPushTask : ReplicationTask<ReplicationResult>
    {

        /// <summary>
        /// Lazy because Max throws on an empty sequence; with no streams OnStart completes without
        /// touching it.
        /// </summary>
        private readonly Lazy<DateTime> _lastrts;   // change set timestamp late-initialization
        private readonly Lazy<RepositoryRetentionParameters> _retention;    // retention late-initialization

        /// <summary>
        /// Gets the last replication timestamp from the replication engine's local state.
        /// </summary>
        public DateTime LastRTS => _lastrts.Value;
        /// <summary>
        /// One retention instance is shared by every upload and attach task in this push.
        /// </summary>
        protected RepositoryRetentionParameters Retention => _retention.Value;
        protected StreamReplicationStatus[] Streams { get; }
        public ReplicationPushTask(IReplicatorContext rc, IEnumerable<StreamReplicationStatus> si) : base(rc)
        {
            Streams = si.ToArray();
            _lastrts = new Lazy<DateTime>(() => Streams.Max(s => s.ReplicationTimestamp));
            _retention = new Lazy<RepositoryRetentionParameters>(ValidateRetention);
        }
        private bool ShowSummary => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicationSummaryTraceFlag)) || Verbose;

        /// <summary>
        /// Constructs an instances of the <see cref="RepositoryRetentionParameters"/> class.
        /// </summary>
        /// <returns>a repoistory retention parameter instance with the configured retention interval.</returns>
        private RepositoryRetentionParameters ValidateRetention()
        {
            RepositoryRetentionParameters retention = new RepositoryRetentionParameters();
            // The policy name comes from the collection key, so all streams of a collection share
            // one retention policy.
            retention.PolicyName = RC.CollectionKey.ToBase32();
            return retention;
        }

        protected override void OnStart()
        {
            // With no streams the task completes at once, successfully, without contacting the
            // repository.
            if (Streams.Length > 0)
            {
                Work().ContinueWith(t => SetComplete(t.Exception));
            }
            else
            {
                SetComplete(null);
            }
        }

        /// <summary>
        /// Construct a <see cref="RepositoryStreamUploadTask"/> for the specified <paramref name="streamkey"/>
        /// </summary>
        /// <param name="streamkey">the content key to upload</param>
        /// <returns>a new upload task.</returns>
        private RepositoryStreamUploadTask CreateUploadTask(byte[] streamkey)
        {
            RepositoryStreamUploadTask task = new RepositoryStreamUploadTask(
                    Repository, streamkey, Security, true, Retention);
            return task;
        }

        private ReplicationAttachTask CreateAttachTask(StreamReplicationStatus ars)
        {
            ReplicationAttachTask task = new ReplicationAttachTask(RC, ars, Retention);
            return task;
        }

        private void AssessUploadResult(RepositoryUploadResult[] upresult)
        {
            // In the best of all possible worlds, the stream upload changes will have been successful and the 
            // changset will correctly reflect the new state of the collection.
            Result.UploadResults = upresult.ToList();
            int failcount = upresult.Count(r => !r.Success);
            if (failcount > 0)
            {
                // Failures for content found in the LSR fault the push; failures only from content
                // missing in the LSR are warned about and recorded.
                if (upresult.Count(r => !r.Success && r.FoundInLSR) > 0)
                {
                    throw new AggregateException("E5015-12: replication upload unsuccessful:", upresult.Select(r => r.Error).OfType<Exception>());
                }
                else
                {
                    Warning(true, $"Q5015-09: content from {failcount} of {upresult.Length} stream(s) missing in LSR.");
                    Result.UploadsMissingLSR = upresult.Where(r => !r.Success).ToList();
                }
            }
        }

        private async Task Work()
        {
            RepositoryUploadResult[] upresult = null;
            Result.RepositoryURI = Repository.Location;

            // Create upload tasks for all of the streams we want to upload, resolve the collection
            // of upload task results, and then assess them.
            Repository.GetRepositoryService(out IStreamRepositoryAsync bs, Security);
            StreamKeyCollection keyset = LocatorEnumerator.ExpandLocators(Streams);
            // Head narrows the keys to those the repository needs, so only these are uploaded.
            keyset.StreamKeys = (await bs.Head(keyset.StreamKeys)).ToList();

            if (keyset.StreamKeys?.Count > 0)
            {
                Task<RepositoryUploadResult>[] uploads =
                    keyset.StreamKeys
                    .Select(s => CreateUploadTask(s).Start())
                    .ToArray();

                // Uploads run concurrently; all must finish before results are assessed, and a
                // throwing assessment skips the attachments.
                upresult = await Task.WhenAll(uploads);
                AssessUploadResult(upresult);
            }

            // transfer replicated content attachments to the collection. the attachment procedure does not
            // influence the time-stamp nor the returned changeset.

            StreamReplicationStatus[] tobeattached = this.Streams.Where(s => s.ContentClass == 1).ToArray();
            if (tobeattached.Length > 0)
            {
                foreach (StreamReplicationStatus ars in tobeattached)
                {
                    await CreateAttachTask(ars).Start();
                }
            }
            // LastRTS is the largest ReplicationTimestamp over all streams, including ones that
            // needed no upload.
            Result.LastRTS = LastRTS;
            Result.NumberOfAttachments = tobeattached.Length;
            // Zero when Head left nothing to upload.
            Result.NumberOfStreams = upresult?.Length ?? 0;
        }
    }
}
