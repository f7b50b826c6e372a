using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

using Common;

using DORLERIA.Changes;
using DORLERIA.Manifest;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Provides access to manifest data for publications by reading from a publication cache entry
    /// projector.
    /// </summary>
    /// <remarks>PublicationCacheManifestSource enables retrieval of change sets and content
    /// streams for publication cache entries by projecting publication cache data. It subscribes to publication
    /// cache invalidation events to invalidate the affected entries of the manifest cache.</remarks>
    public class PublicationCacheManifestSource: IManifestSource
    {
        #region Public Properties
        /// <summary>
        /// Gets the manifest cache instance used to store and retrieve manifest related data for the application.
        /// </summary>
        protected IManifestCache Cache { get; }
        /// <summary>
        /// Gets the projector responsible for transforming publication cache entries during processing.
        /// </summary>
        protected PublicationCacheProjector Projector { get; }
        #endregion
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="PublicationCacheManifestSource"/> class with the specified
        /// manifest cache.
        /// </summary>
        /// <remarks>This constructor subscribes to publication cache invalidation events to ensure the
        /// manifest cache remains synchronized with changes in the underlying publication data.</remarks>
        /// <param name="cache">The manifest cache used to store and retrieve manifest information. Cannot be null.</param>
        /// <exception cref="ArgumentNullException">Thrown if the specified cache is null.</exception>
        public PublicationCacheManifestSource(IManifestCache cache)
        {
            this.Cache = cache ?? throw new ArgumentNullException(nameof(cache));
            // It reads as the signed-in user, the default security of the cache's collection manager.
            this.Projector = new PublicationCacheProjector(() => (cache as IServiceProvider).TryGetService<ICollectionManager>()?.DefaultSecurity);
            // The handler is attached to a static event, so the event keeps this source reachable
            // for the life of the process.
            PublicationCache.EntryInvalidated += this.OnPublicationCacheEntryInvalidated;
        }
        /// <summary>
        /// Handles the invalidation of a publication cache entry and invalidates the manifest cache accordingly.
        /// </summary>
        /// <param name="sender">The source of the invalidated cache entry. Expected to be a PublicationEntry instance; otherwise, the method
        /// does nothing.</param>
        /// <param name="e">Event data associated with the cache invalidation. This parameter is not used by the method.</param>
        void OnPublicationCacheEntryInvalidated(object sender, EventArgs e)
        {
            if (sender is PublicationEntry entry)
            {
                // The path mirrors the folder the projector shows for an entry, the root "~" then
                // the Base32 content key, so exactly that subtree is invalidated.
                var path = new string[] { "~", entry.ContentKey.ToBase32() };
                // True is passed along with the path; its meaning is defined by the manifest
                // cache.
                Cache.Invalidate(path, true);
            }
        }
        #endregion
        #region IManifestSource
        /// <summary>
        /// Asynchronously retrieves a change set based on the provided path.
        /// </summary>
        /// <remarks>The returned task completes immediately, as the change set is retrieved
        /// synchronously. The method always includes the target element and limits the result depth to one
        /// level.</remarks>
        /// <param name="path">An array of strings representing the query path. The first element is skipped.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the retrieved <see
        /// cref="ChangeSet"/> that matches the query parameters.</returns>
        Task<ChangeSet> IManifestSource.ReadChangeSet(string[] path)
        {
            // The leading root segment is dropped because the projector's paths start at the
            // content key; depth 1 returns the item plus its direct children.
            var query = new DORLERIA.Interfaces.ReadOptions(path.Skip(1)) { IncludeSelf = true, MaximumDepth = 1 };
            var cset = Projector.Read(query);
            return Task.FromResult(cset);
        }
        /// <summary>
        /// Asynchronously retrieves the content stream located at the specified path.
        /// </summary>
        /// <param name="path">An enumerable collection of strings representing the hierarchical path to the desired resource. The first
        /// element is skipped in the lookup. This parameter cannot be null.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a <see cref="System.IO.Stream"/>
        /// for reading the content at the specified path.</returns>
        Task<Stream> IManifestSource.ReadContent(IEnumerable<string> path)
        {
            // The stream is opened synchronously and wrapped in a completed task; a missing file
            // surfaces as an exception from OpenFile, not a faulted task.
            var stream = Projector.OpenFile(path.Skip(1).ToPath(), FileMode.Open, FileAccess.Read);
            return Task.FromResult(stream);
        }

        /// <summary>
        /// Retrieves the publication entry associated with the specified path from the publication cache.
        /// </summary>
        /// <remarks>If the path contains only a single element, the method returns null without querying
        /// the cache. This method does not create a publication entry if one does not exist for the specified
        /// path.</remarks>
        /// <param name="path">A collection of string segments representing the path to the desired publication entry. The path must contain more
        /// than one element; otherwise, the method returns null.</param>
        /// <returns>A PublicationEntry object if a matching entry is found; otherwise, null.</returns>
        public PublicationEntry GetPublicationEntry(IEnumerable<string> path)
        {
            PublicationEntry entry = null;
            var count = path.Count();

            // A single segment names only the root, which has no content key, so the cache is not
            // queried.
            if (1 < count)
            {
                entry = PublicationCache.Lookup(path);
            }
            return entry;
        }
        #endregion
    }
}
