using DORLERIA.Collections.Data;
using System;
using System.Threading.Tasks;

namespace DORLERIA.Collections.Locking
{
    /// <summary>
    /// An implementation of <see cref="ILockWaiter"/>.
    /// </summary>
    internal class LockWaiter : ILockWaiter
    {
        private readonly LockHandle _handle;

        public LockWaiter(LockHandle handle)
        {
            _handle = handle ?? throw new ArgumentNullException(nameof(handle));
        }

        public Task<ILockHandle> GetHandle() => _handle.Start();

        /// <summary>
        /// Cancelling releases an already granted handle and withdraws a waiting one.
        /// </summary>
        public void Cancel() => _handle.Release();
    }
}
