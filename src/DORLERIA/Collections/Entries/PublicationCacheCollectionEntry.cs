using DORLERIA.Collections.Abstract;
using DORLERIA.Namespaces;
using DORLERIA.Publications;
using System;

namespace DORLERIA.Collections.Entries
{
    /// <summary>
    /// An object that facades the built-in collection of cached publication search results.
    /// </summary>
    /// <remarks>
    /// The <see cref="AcquireAsync(string)"/> method must be called and completed before the object
    /// state can be validated. The object must be held with a <c>using</c> for deterministic
    /// cleanup (release) of its resources. Use the validation methods to determine whether the
    /// object signature can be accepted (<see cref="IsReady"/>).
    /// </remarks>
    internal class PublicationCacheCollectionEntry : CollectionEntry
    {
        private readonly Lazy<PublicationCacheProjector> _projector;

        public PublicationCacheCollectionEntry(ICollectionPresenter parent, string uri) : base(parent, uri)
        {
            // The projector is created on first use of FS or IO; it reads as the mount's user.
            _projector = new Lazy<PublicationCacheProjector>(() => new PublicationCacheProjector(() => Security));
            this.AddHandler<AcquireEvent>(this.ProcessAcquire);
        }

        public override bool IsLocal => false;

        public override FileSystems.IFileSystemProjector FS => this.Projector;
        public string CollectionName => $"quasadex:built-in:search-results";
        public IRepositoryLocator DefaultRepository => null;
        public INamespaceIO IO => this.Projector;
        public override bool IsWritable => false;
        protected PublicationCacheProjector Projector => _projector.Value;

        /// <summary>
        /// The built-in collection has nothing to resolve, so acquisition completes at once.
        /// </summary>
        private void ProcessAcquire(AcquireEvent e) => e.Complete(null);
    }
}
