using DORLERIA.Streams.IO;

namespace DORLERIA.Streams.Abstract
{
    /// <summary>
    /// Base class for an object that actually transits data to a repository.
    /// </summary>
    public abstract class RepositoryWriteTask : RepositoryTask<RepositoryWriteResult>
    {
        public RepositoryWriteTask()
        {
        }
    }
}
