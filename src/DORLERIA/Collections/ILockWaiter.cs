using System.Threading.Tasks;

namespace DORLERIA.Collections
{
    /// <summary>A pending lock request.</summary>
    public interface ILockWaiter
    {
        /// <summary>Completes with the handle once the lock is granted.</summary>
        Task<ILockHandle> GetHandle();
        /// <summary>Withdraws the request (or releases the lock once granted).</summary>
        void Cancel();
    }
}
