/*
 * Base for repository tasks that publish. It collects anchor keys and the repositories to publish
 * to, and resolves a publication service under the task's security context. Null arguments to the
 * add methods are ignored, and repositories keep their insertion order.
 */
using Common;
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Manifest;
using System.Collections;
using DORLERIA.Streams.Abstract;
using Common.Collections;
using DORLERIA.Streams;
using DORLERIA.Changes;
using Security.Context;

namespace DORLERIA.Publications.Abstract
{
    #region PublisherTask

    public abstract class PublisherTask<R> : RepositoryTask<R> where R : new()
    {
        protected readonly HashSet<StreamKey> _anchors;

        protected readonly OrderedSet<IRepositoryLocator> _repositories;

        /// <summary>
        /// Digests come back in set order, not in the order they were added.
        /// </summary>
        protected List<byte[]> Anchors => _anchors.Select(s => s.Digest).ToList();

        public IRepositoryLocator Repository => _repositories.TheOneAndOnly();

        public IEnumerable<IRepositoryLocator> Repositories => _repositories;

        public ISecurityContext Security { get; }

        public PublisherTask(ISecurityContext security, IRepositoryLocator repository = null)
        {
            this.Security = security;
            _anchors = new HashSet<StreamKey>();
            _repositories = new OrderedSet<IRepositoryLocator>();
            AddRepository(repository);
        }

        protected void AddAnchor(byte[] anchor)
        {
            // Each digest is loaded as a stream key, so repeated anchors collapse to one set
            // member.
            if (anchor != null) _anchors.Add(DORLERIA.Streams.Caching.StreamKeyManager.LoadKey(anchor));
        }

        protected void AddAnchors(IEnumerable<byte[]> anchors)
        {
            if (anchors != null)
            {
                foreach (byte[] anchor in anchors) AddAnchor(anchor);
            }
        }

        protected void AddRepository(IRepositoryLocator repository)
        {
            if (repository != null) _repositories.Add(repository);
        }

        protected IPublicationService GetPublicationService(string repositoryuri = null)
        {
            IPublicationService result;
            // A given URI is resolved through Manager; otherwise the task's single Repository is
            // used.
            IRepositoryLocator locator = repositoryuri != null ? Manager.GetRepositoryLocator(repositoryuri) : Repository;
            locator.GetRepositoryService(out result, Security);
            return result;
        }
    }

    #endregion
}
