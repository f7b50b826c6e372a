using System;
using System.Threading.Tasks;

namespace DORLERIA.Repositories
{
    /// <summary>A lock on an anchor held in a repository; disposing it releases the lock.</summary>
    public interface IDistributedLockHandle : IDisposable
    {
        /// <summary>Completes once the lock is granted; fails when refused or after the timeout.</summary>
        Task Acquire(TimeSpan? timeout = null);
    }
}
