/*
 * Stream content that groups other contents: it has a current item, the full item list, a pending
 * write, static registrations, lookups by repository object and a list of its undirected contents.
 * IDirectedStreamOwner gives a repository a double score.
 */
using System.Collections.Generic;

namespace DORLERIA.Streams
{
    public interface IDirectedStreamContent : IStreamContent
    {
        IStreamContent Current { get; }
        IEnumerable<IStreamContent> Items { get; }
        IPendingWrite PendingWrite { get; set; }
        void RegisterStaticContent(IStreamContent sc);
        bool HasRepository(object r);
        bool TryGetRepositoryContent(object r, out IStreamContent sc);
        IEnumerable<IStreamContent> GetUndirectedContents();
    }

    public interface IDirectedStreamOwner
    {
        double GetRepositoryScore(object repository);
    }
}
