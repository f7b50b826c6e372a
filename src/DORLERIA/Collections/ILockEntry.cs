using DORLERIA.Collections.Data;

namespace DORLERIA.Collections
{
    /// <summary>The locks of one path of the workspace.</summary>
    public interface ILockEntry
    {
        /// <summary>The locked path.</summary>
        string Path { get; }
        /// <summary>Queues a lock request on the path; the waiter completes when the lock is granted.</summary>
        ILockWaiter GetWaiter(LockParameters parameters);
        /// <summary>Releases the lock held under the token.</summary>
        void Release(string token);
    }
}
