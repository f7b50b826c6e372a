using System.Collections.Generic;
using DORLERIA.Repositories;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using Security.Context;

namespace DORLERIA
{
    /// <summary>
    /// Knows every repository by its location: the local stream cache ("."), the volatile store
    /// ("#") and the remote repositories; hands out readers and writers of streams.
    /// </summary>
    public interface IRepositoryManager
    {
        IIoDispatcher IoDispatcher { get; }
        IStreamRepository VolatileStore { get; }
        ILocalStreamRepository LocalStreamCache { get; }
        string LocalCacheDirectory { get; }
        /// <summary>The locator of the repository at the given location (created on first use).</summary>
        IRepositoryLocator GetRepositoryLocator(string uri);
        IStreamRepository GetStreamRepository(IRepositoryLocator locator, ISecurityContext security = null);
        IStreamRepository GetStreamRepository(string uri, ISecurityContext security = null);
        IRepositoryWriter GetWriter(IRepositoryBindingSource rbs = null);
        IRepositoryReader GetReader();
        IEnumerable<IRepositoryLocator> GetRepositories();
        void Clear();
    }
}
