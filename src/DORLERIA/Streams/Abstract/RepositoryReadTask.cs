using System.Linq;
using DORLERIA.Streams.IO;

namespace DORLERIA.Streams.Abstract
{
    /// <summary>
    /// Base class for an object that actually transits data from a repository.
    /// </summary>
    internal abstract class RepositoryReadTask : RepositoryTask<RepositoryReadResult>
    {
        protected RepositoryReadTask()
        {
        }
    }
}
