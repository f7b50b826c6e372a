using System;

namespace DORLERIA.Collections
{
    /// <summary>A lock requested on a path of the workspace, held until released or expired.</summary>
    public interface ILockHandle : IDisposable
    {
        /// <summary>When the request started waiting.</summary>
        DateTime AcquisitionStartTime { get; }
        /// <summary>The workspace the lock belongs to.</summary>
        ICollectionManager Collections { get; }
        /// <summary>Where the lock is held.</summary>
        LockDomain Domain { get; }
        /// <summary>When the lock expires.</summary>
        DateTime ExpirationTime { get; }
        /// <summary>True when the request gave up waiting.</summary>
        bool IsWaitTimeout { get; }
        /// <summary>True for an exclusive lock.</summary>
        bool IsExclusive { get; }
        /// <summary>True once the lock has expired.</summary>
        bool IsExpired { get; }
        /// <summary>The owner named in the request.</summary>
        string Owner { get; }
        /// <summary>The state of the lock.</summary>
        LockState State { get; }
        /// <summary>The token that identifies the lock.</summary>
        string Token { get; }
        /// <summary>True while the lock is held.</summary>
        bool WasAcquired { get; }
        /// <summary>Releases the lock (or cancels the request).</summary>
        void Release();
    }
}
