/*
 * Tracks the most recent TrustPidInfo for one identifier and relation, and hands it out as a task.
 * _completion holds a Lazy TaskCompletionSource that is replaced on every invalidation. The first
 * read of Current after that completes either at once from _current, or once a Monitor.Search
 * started then has finished. Add keeps an info whose publication time is not older than the held
 * one. GetCurrent resolves again once if the entry it got has been discarded.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DORLERIA.Security;
using Common;
using static Common.LogMessageExtensions;

namespace DORLERIA.Security.Trust {
    internal class TrustPivot {
        private TrustPidInfo _current;
        /// <summary>
        /// Replacing the Lazy, rather than resetting a task, leaves tasks already handed out with
        /// their old value, while later reads see the new one.
        /// </summary>
        private Lazy<TaskCompletionSource<TrustPidInfo>> _completion;

        private Object SyncRoot { get; }
        public Task<TrustPidInfo> Current {
            get => _completion.Value.Task;
        }
        public TrustPidEntry Parent { get; }
        public TrustRelation Relation { get; }

        public TrustPivot(TrustPidEntry parent, TrustRelation relation) {
            this.Parent = parent;
            this.SyncRoot = new Object();
            this.Relation = relation;
            // This only sets up the Lazy, so no search starts until Current is first read.
            this.InvalidateCurrent();
        }

        protected Boolean Verbose => false;

        public override String ToString() => this.GetType().Name;

        private void Trace(Boolean condition, String message, params Object[] data) {
            if(condition) {
                Log.Create(LogSeverity.debug).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        private void Check(Boolean condition, String message = null) {
            if(!condition) {
                throw new ApplicationException(message ?? "E4516-09: trust manager check.");
            }
        }

        private void InvalidateCurrent(TrustPidInfo info = null) {
            _completion = new Lazy<TaskCompletionSource<TrustPidInfo>>(this.ValidateCurrent);
        }

        private TaskCompletionSource<TrustPidInfo> ValidateCurrent() {
            var result = new TaskCompletionSource<TrustPidInfo>();
            TrustPidInfo info;
            // A search is started only when nothing has been added or found yet. Otherwise the
            // task completes synchronously with the held info.
            if((info = _current) == null) {
                this.Parent.Monitor.Search(this.Parent.PID, this.Relation).ContinueWith(t => {
                    // A failed search faults the returned task. A successful one also stores its
                    // result in _current, so later invalidations complete without searching again.
                    if(t.Exception is Exception e) {
                        result.TrySetException(e);
                    } else {
                        _current = t.Result;
                        result.TrySetResult(t.Result);
                    }
                });
            } else {
                result.SetResult(info);
            }
            return result;
        }

        public Boolean Add(TrustPidInfo info) {
            Boolean result = false;
            this.Trace(this.Verbose, "M4518-13: pivot [" + info + "] add ...");
            lock(this.SyncRoot) {
                DateTime current = _current?.PublicationTime ?? default;
                // Because the comparison is <=, an equal time replaces the held info. With nothing
                // held, current is DateTime.MinValue, so the first info is always accepted.
                if(current <= info.PublicationTime) {
                    _current = info;
                    // Without invalidation, Current would keep returning the task already
                    // completed with the previous info.
                    this.InvalidateCurrent();
                    result = true;
                }
            }
            return result;
        }

        public async Task<TrustPidInfo> GetCurrent() {
            var result = await this.Current;
            // Only one retry is made: the value from the second await is returned even if it too
            // was discarded.
            if(result.Entry.WasDiscarded) {
                this.InvalidateCurrent();
                result = await this.Current;
            }
            return result;
        }

        /// <summary>
        /// Does not wait, and returns null until an Add or a finished search has set _current.
        /// </summary>
        public TrustPidInfo TryGetCurrent() => _current;
    }
}
