/*
 * Searches publication services for records bound to a set of anchors across one or more
 * repositories. After With* configuration, Begin runs Work, which builds one read request per
 * anchor and pairs every repository with every request. It reads each pair concurrently, then
 * concatenates the records and looks them up in PublicationCache to collect manifest headers,
 * newest first. Completion goes through SetComplete with the task's exception.
 */
using Common;

using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Publications.Abstract;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Replication;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Security.Context;

namespace DORLERIA.Publications
{
    public class SearchTask : PublisherTask<PublicationSearchResult>
    {
        /// <summary>
        /// After and Before are passed unchanged into each read request.
        /// </summary>
        public DateTime? After { get; set; }

        public DateTime? Before { get; set; }

        public string ContentType { get; set; }

        public Boolean Forward { get; set; }

        /// <summary>
        /// The access context supplies the security context passed to the base task.
        /// </summary>
        protected IRepositoryAccessContext RAC { get; }

        #region Construction

        public SearchTask(
            IRepositoryAccessContext rac) : base(rac.Security, null)
        {
            RAC = rac ?? throw new ArgumentNullException(nameof(rac));
        }

        public SearchTask(
            IRepositoryLocator repository,
            IRepositoryAccessContext rac) : base(rac?.Security, repository)
        {
            RAC = rac ?? throw new ArgumentNullException(nameof(rac));
        }

        /// <summary>
        /// Wraps a bare security context in a SimpleRepositoryAccessContext so the main
        /// constructor's checks apply.
        /// </summary>
        public SearchTask(
            IRepositoryLocator repository,
            ISecurityContext security) : this(repository, (IRepositoryAccessContext) new SimpleRepositoryAccessContext(security))
        {
            // N/A
        }

        #endregion

        protected override bool Verbose
        {
            get => base.Verbose || ClassTrace.IsTraceEnabled(typeof(SearchTask));
        }

        #region Configuration

        public SearchTask WithAnchor(byte[] anchor)
        {
            AddAnchor(anchor);
            return this;
        }

        public SearchTask WithAnchors(IEnumerable<byte[]> anchors)
        {
            AddAnchors(anchors);
            return this;
        }

        public SearchTask WithContentType(string contenttype)
        {
            ContentType = contenttype;
            return this;
        }

        /// <summary>
        /// A null sequence is ignored, and each locator is added through the base class.
        /// </summary>
        public SearchTask WithRepositories(IEnumerable<IRepositoryLocator> repositories)
        {
            if (repositories != null)
            {
                foreach (var r in repositories)
                {
                    AddRepository(r);
                }
            }

            return this;
        }

        public SearchTask WithTimeParameters(DateTime? after = null, DateTime? before = null)
        {
            this.After = after;
            this.Before = before;

            return this;
        }

        public SearchTask WithDirection(Boolean forward)
        {
            this.Forward = forward;
            return this;
        }

        #endregion

        public override void Begin()
        {
            try
            {
                // Failures inside Work, including the missing-repository error, surface through
                // the returned task and reach SetComplete via Complete.
                Work().ContinueWith(Complete);
            }
            catch (Exception x)
            {
                SetComplete(x);
            }
        }

        private async Task Work()
        {
            // One request per anchor; with no anchors there are no search items, and the result
            // ends up empty.
            var parameters = Anchors.Select(a => new PublicationReadParameters() {
                AnchorKey = a,
                ContentType = this.ContentType,
                After = this.After,
                Before = this.Before,
                Forward = this.Forward
            }).ToArray();

            var repositories = Repositories.Select(e => e.GetRepositoryService<IPublicationService>(Security)).ToArray();

            // Thrown inside Work, so it is reported as a task failure rather than thrown from
            // Begin.
            if (!repositories.Any())
            {
                throw new ArgumentException("E4523-14: search repository required.");
            }

            // Each repository gets every request: 2 repositories and 3 anchors give 6 items, all
            // read concurrently.
            var searchitems = repositories.SelectMany(r => parameters.Select(p => new SearchItem(r, p))).ToArray();
            var tasks = searchitems.Select(WorkOnItem).ToArray();

            await Task.WhenAll(tasks);

            // Records are concatenated in item order, repository by repository.
            Result.Publications = tasks.SelectMany(t => t.Result.Publications).ToArray();
            Result.Manifests = GetManifests(Result.Publications);
        }

        private void Complete(Task t)
        {
            SetComplete(t.Exception);
        }

        private async Task<PublicationSearchResult> WorkOnItem(SearchItem item)
        {
            var result = new PublicationSearchResult();

            // Calls ReadNext(0) once per item, so only that single call's records are collected.
            result.Publications = await item.Reader.ReadNext(0);
            result.Location = item.Location;

            return result;
        }

        private PublicationManifestHeader[] GetManifests(PublicationRecord[] publications)
        {
            var prs = publications.Select(p => PublicationCache.Lookup(p));
            // Duplicate cache entries are removed before taking headers, and the headers are then
            // sorted by PublicationTime, newest first.
            var phs = prs.Distinct().Select(e => e.Header);

            return phs.OrderByDescending(h => h.PublicationTime).ToArray();
        }

        private class SearchItem
        {
            public String Location { get; }

            public IPublicationEnumerator Reader { get; }

            public SearchItem(IPublicationService r, PublicationReadParameters p)
            {
                this.Location = r.Location;
                // Read is called when the item is built, so every enumerator is opened before any
                // read is awaited.
                this.Reader = r.Read(p);
            }
        }
    }
}
