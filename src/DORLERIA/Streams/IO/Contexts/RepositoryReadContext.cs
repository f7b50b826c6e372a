/*
 * Collects the repositories and the security context that downloads started under an I/O context
 * may use. The With methods add locators to one list and return the same context, so calls can be
 * chained. When a download request is raised, ProcessDownloadRequest lets the base class handle it
 * first, then appends this context's locators and fills in its security only where the request has
 * none yet.
 */
using System.Collections.Generic;
using DORLERIA.Repositories;
using Security.Context;

namespace DORLERIA.Streams.IO.Contexts
{
    public class RepositoryReadContext : IoContext
    {
        public RepositoryLocatorList Repositories { get; }

        /// <summary>
        /// The user the downloads under this context ask the repositories as; null asks anonymously.
        /// </summary>
        public ISecurityContext Security { get; set; }

        public RepositoryReadContext(string label = null, IoContext parent = null) : base(label, parent)
        {
            this.Repositories = new RepositoryLocatorList(true);
        }

        public RepositoryReadContext WithRepository(IRepositoryLocator repository)
        {
            AddRepository(repository);
            return this;
        }

        public RepositoryReadContext WithRepositories(IEnumerable<IRepositoryLocator> repositories)
        {
            if (null != repositories)
            {
                foreach (var location in repositories)
                {
                    AddRepository(location);
                }
            }
            return this;
        }

        public RepositoryReadContext WithRepositoryBindings(IRepositoryBindingSource bs)
        {
            if (null != bs)
            {
                // Unlike the other With methods, a binding source's locators go into the list in
                // one AddRange call rather than one by one through AddRepository.
                Repositories.AddRange(bs.GetRepositories());
            }
            return this;
        }

        protected override void ProcessDownloadRequest(DownloadRequestEventArgs result)
        {
            base.ProcessDownloadRequest(result);
            // Locators are appended after the base handling, so the request may already hold
            // entries by this point.
            result.Repositories.AddRange(Repositories.Locators);
            // The chain is walked from the innermost context, whose security is kept.
            result.Security = result.Security ?? Security;
        }

        private void AddRepository(IRepositoryLocator repository)
        {
            this.Repositories.Add(repository);
        }
    }
}
