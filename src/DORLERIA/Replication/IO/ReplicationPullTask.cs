using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Publications;
using DORLERIA.Replication.Abstract;
using DORLERIA.Replication.Converters;
using DORLERIA.Replication.Data;
using DORLERIA.Repositories.Data;
using DORLERIA.Publications.Data;
using Common;
using System.Linq;
using System;

namespace DORLERIA.Replication.IO
{
    /// <summary>
    /// Instances of the <see cref="ReplicationPullTask"/> class provide a asynchronous
    /// task enpsulation of a replication daemon's pull operation.
    /// </summary>
    internal class ReplicationPullTask : ReplicationTask<ReplicationResult>
    {
        /// <summary>
        /// The timestamp of the last publication discovered by the aggregator ingestor
        /// </summary>
        protected DateTime LastATS { get; }
        /// <summary>
        /// Gets the maximum number of change set publication that will be returned.
        /// </summary>
        public int MaxCount { get; } = 100;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ReplicationPullTask"/> class.
        /// </summary>
        /// <param name="context">the replication context</param>
        /// <param name="lastats">the timestamp after which publications are read</param>
        public ReplicationPullTask(IReplicatorContext context, DateTime lastats) : base(context)
        {
            LastATS = lastats;

            // The list is created up front so Result.Publications is never null, even when nothing
            // is read or the read fails.
            Result.Publications = new List<ChangeSetPublication>();
        }

        public override void Begin()
        {
            Work().ContinueWith(t => SetComplete(t.Exception));
        }
        private async Task Work()
        {
            RC.Repository.GetRepositoryService(out IPublicationService publisher, RC.Security);

            PublicationReadParameters rp = new PublicationReadParameters();
            rp.AnchorKey = RC.CollectionKey;
            // Only publications of this content type are read, so records written with another
            // type are never pulled.
            rp.ContentType = "x-application/aonrpl-4271-07-03";
            // Reading runs forward from LastATS; records at or before that time are expected to be
            // excluded by the repository.
            rp.After = LastATS;
            rp.Forward = true;

            // Each record's key identifier is passed to GetProtection, letting the decoder obtain
            // the matching protection.
            PublicationEncoder decoder = new PublicationEncoder(k => GetProtection(ref k));

            IPublicationEnumerator reader = publisher.Read(rp);

            PublicationRecord[] records;
            IEnumerable<ChangeSetPublication> publications;
            do
            {
                records = await reader.ReadNext();

                publications =
                    records
                    .Select(pr => TryDecode(decoder, pr))
                    .OfType<ChangeSetPublication>()
                    .ToList();

                Result.Publications.AddRange(publications);
            }
            while ((records?.Length ?? 0) > 0 && !(Result.Publications.Count > MaxCount));
        }

        private ChangeSetPublication TryDecode(PublicationEncoder decoder, PublicationRecord pr)
        {
            try
            {
                return decoder.Decode<ChangeSetPublication>(pr);
            }
            catch (Exception xdec)
            {
                Warning(true, $"W4707-20: publication record {pr.ContentKey.To20String()} decoding error:", xdec);
                return null;
            }
        }

    }
}
