using DORLERIA.Collections.Data;
using DORLERIA.Diagnostics;
using Common;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DORLERIA.Collections.Locking
{
    /// <summary>
    /// An implementation of <see cref="ILockHandle"/>.
    /// </summary>
    internal class LockHandle : ILockHandle, IDisposable
    {
        /// <summary>
        /// Seconds a handle may wait in the queue before OnTick cancels it.
        /// </summary>
        public const double AcquisitionTimeout = 5.0; // five seconds

        private static int _seed;

        public DateTime AcquisitionStartTime { get; }
        public ICollectionManager Collections => this.Entry.Manager.Collections;
        private TaskCompletionSource<ILockHandle> CompletionSource { get; }
        public LockDomain Domain => this.Parameters.Domain;
        public LockEntry Entry { get; }
        public DateTime ExpirationTime { get; }
        private int ID { get; }
        /// <summary>
        /// Counts from creation, not from Start, so a late Start can already be past its timeout.
        /// </summary>
        public bool IsWaitTimeout => !this.WasAcquired && AcquisitionStartTime.AddSeconds(AcquisitionTimeout) < DateTime.UtcNow;
        public bool IsExclusive => this.Parameters.Exclusive;
        public bool IsExpired => this.ExpirationTime < DateTime.UtcNow;
        public string Owner => this.Parameters.Owner;
        protected LockParameters Parameters { get; }
        private object SyncRoot { get; }
        public LockState State { get; private set; }
        public string Token { get; }
        private DateTime Timestamp { get; }
        /// <summary>
        /// Hold time used when the parameters give none: 30 seconds.
        /// </summary>
        private TimeSpan Timeout => this.Parameters.Timeout ?? TimeSpan.FromSeconds(30);
        public bool WasAcquired => this.State == LockState.Active;

        public LockHandle(LockEntry entry, LockParameters parameters)
        {
            this.Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            // The parameters are cloned so later changes by the caller do not alter the lock.
            this.Parameters = parameters?.Clone() ?? throw new ArgumentNullException(nameof(parameters));

            this.SyncRoot = new object();
            this.ID = Interlocked.Increment(ref _seed);
            this.CompletionSource = new TaskCompletionSource<ILockHandle>();

            // A unique time keeps tokens distinct for handles created in the same instant.
            this.Timestamp = UniqueTimeSource.GetUniqueTime();

            // acquisition start can be deferred so they will funnel into a queue
            this.AcquisitionStartTime = this.Timestamp;

            // the end time will advance, as it's based on activity
            this.ExpirationTime = this.Timestamp + this.Timeout;

            // the token consists of a timestamp and the anchor
            this.Token = new string(this.Timestamp.EncodeBase36().ToCharArray().Reverse().ToArray()).ToUpper() + "-" + entry.TokenPrefix;
        }

        private bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIALockHandleTraceFlag));

        public override string ToString() => GetType().Name + "(" + ID + ")";

        [Conditional("DEBUG")]
        private void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        private void Check(bool condition, string message = null)
        {
            if (!(condition))
            {
                throw new ApplicationException(message ?? "M4331-03: lock handle check error.");
            }
        }

        private void SetState(LockState snew)
        {
            if (snew != this.State)
            {
                this.State = snew;

                // process
                switch (this.State)
                {
                    case LockState.Waiting:
                        {
                            break; // nothing to wait for
                        }
                    case LockState.Active:
                        {
                            // The completion source is set once per handle; the state guards in
                            // Signal and Release keep it from being set twice.
                            this.CompletionSource.SetResult(this);
                            break;
                        }
                    case LockState.Cancelled:
                        {
                            this.CompletionSource.SetCanceled();
                            break;
                        }
                    default:
                        {
                            // released - nothing to do
                            break;
                        }
                }
            }
        }

        public void Dispose()
        {
            this.Release();
            GC.SuppressFinalize(this);
        }

        public Task<ILockHandle> Start()
        {
            lock (this.SyncRoot)
            {
                // begin waiting
                if (this.State == LockState.Initial)
                {
                    // Only the first Start moves the handle to Waiting; later calls return the
                    // same task.
                    this.SetState(LockState.Waiting);
                }
            }

            // start waiting
            return this.CompletionSource.Task;
        }

        // NOTE: Release() and Signal() can race - though that is unlikely given the way
        // it is typically used - but also be aware that the lock manager will "time-out"
        // a handle if it has not been acquired within a period of time. In that case,
        // the state is set to Cancelled (here in this object), and the internal
        // consumer releases it as an effect. This is meant to avoid perma-locks in case
        // something goes horribly wrong. In such a case, a lock holder should check the
        // status (WasAcquired property) of the lock before proceeding.
        public void Signal(bool active)
        {
            lock (this.SyncRoot)
            {
                if (this.State == LockState.Waiting || this.State == LockState.Initial)
                {
                    if (active)
                    {
                        this.SetState(LockState.Active);
                    }
                    else
                    {
                        // can fail... expired, poorly defined
                        this.SetState(LockState.Cancelled);
                    }
                }
                else
                {
                    // already active (double spec'ed by the handle count), canceled, or released (double release)
                }
            }
        }

        // NOTE: Release() and Signal() can race - though it is unlikely. However, it
        // is possible to call Release() "redundantly" as the implementation leans
        // towards safety over perfection.
        public void Release()
        {
            bool release = false;

            lock (this.SyncRoot)
            {
                // An active handle is released; a handle still waiting is cancelled. Both call back
                // into the entry so the handle leaves the queue.
                if (this.State == LockState.Active)
                {
                    this.SetState(LockState.Released);
                    release = true;
                }
                else if (this.State == LockState.Waiting || this.State == LockState.Initial)
                {
                    this.SetState(LockState.Cancelled);
                    release = true;
                }
            }

            if (release)
            {
                this.Entry.Release(this);
            }
        }
    }
}
