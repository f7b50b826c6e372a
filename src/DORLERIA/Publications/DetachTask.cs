/*
 * Detaches earlier publication results from the repositories they were bound in. WithPublications
 * collects results before Begin. Work then groups them into buckets with PublicationResultExpander
 * and sends one write with Action "detach" per bucket to that bucket's repository. A bucket that
 * throws is logged, and the loop goes on. Failed bindings in the returned results become
 * exceptions too. All of these errors are reported through one Warning and are not rethrown by
 * Work.
 */
using DORLERIA.Publications.Data;
using Common;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Publications.Abstract;

namespace DORLERIA.Publications
{
    public class DetachTask : PublisherTask<PublicationResultCollection>
    {
        private readonly List<PublicationResult> _tobedetached;

        /// <summary>
        /// No repository is given to the base; each bucket names its own through
        /// Binding.RepositoryURI.
        /// </summary>
        public DetachTask(ISecurityContext security) : base(security, null)
        {
            _tobedetached = new List<PublicationResult>();
        }

        public DetachTask WithPublications(IEnumerable<PublicationResult> results)
        {
            // Can be called more than once; the results add up.
            _tobedetached.AddRange(results);

            return this;
        }

        private async Task<PublicationResult> WorkOnBucket(PublicationResultBucket bucket)
        {
            // The detach names a single anchor, the binding's AnchorKey, and the content by
            // content type, attachment index and content key.
            var wparam = new Repositories.Data.PublicationWriteParameters
            {
                Anchors = new[] { bucket.Binding.AnchorKey }.ToList(),
                ContentType = bucket.Publication.ContentType,
                AttachmentIndex = bucket.Publication.Index,
                ContentKey = bucket.Publication.ContentKey,
                Action = "detach"
            };

            // Null is passed as the actor for the write.
            var result = await GetPublicationService(bucket.Binding.RepositoryURI).Write(wparam, null);

            return result;
        }

        public override void Begin()
        {
            Work().ContinueWith(t => SetComplete(t.Exception));
        }

        private async Task Work()
        {
            var results = new List<PublicationResult>();
            var errors = new List<Exception>();

            var buckets = PublicationResultExpander.GetBuckets(_tobedetached).ToArray();

            foreach (var bucket in buckets)
            {
                try
                {
                    results.Add(await WorkOnBucket(bucket));
                }
                catch (Exception e)
                {
                    Warning(true, "W4513-14: DORLERIA task DETACH error: " + e.Message, e);
                    errors.Add(e);
                }
            }

            Result.Results = results;

            // A binding can fail inside a write that returned normally; such bindings are turned
            // into exceptions, with a fixed message when ErrorMessage is null.
            var failedbindings = Result.Results.SelectMany(r => r.Bindings).Where(
                                    b => PublicationBindingDisposition.Failed 
                                    == b.Disposition);

            errors.AddRange(failedbindings.Select(b => 
                new ApplicationException(b.ErrorMessage ?? "E4531-19: detach binding failed.")));

            if (errors.Any())
            {
                var serror = new AggregateException("E4513-13: DORLERIA task DETACH had errors:", errors);
				Warning(true, "E4513-13: DORLERIA task DETACH had errors:", serror);
            }
        }
    }
}
