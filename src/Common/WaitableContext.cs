using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common.Diagnostics;

namespace Common {
    /// <summary>
    /// A context that provides <see cref="WaitableEvent"/>s to be able to suspend / unsuspend.
    /// </summary>
    public class WaitableContext : IDisposable {
        /// <summary>
        /// Provides access to the current thread's <see cref="WaitableContext"/>.
        /// </summary>
        private static readonly ThreadLocal<WaitableContext> _current;

        /// <summary>
        /// Contexts nest per thread through _previous. Dispose must run on the creating thread, in
        /// reverse order of creation, because it restores the thread-local value unconditionally.
        /// </summary>
        private WaitableContext _previous;

        /// <summary>
        /// Additional operation-specific context-data
        /// </summary>
        private object _context;

        private bool _canwait;

        /// <summary>
        /// Gets the ThreadID for this <see cref="WaitableContext"/>.
        /// </summary>
        public int ThreadID { get; }

        /// <summary>
        /// Gets the <see cref="WaitableEvent"/> this <see cref="WaitableContext"/> is currently waiting for.
        /// </summary>
        public object EventWaiting { get; private set; }
        public object AssociatedContext => _context;

        /// <summary>
        /// Lists the latest value on every thread that has set one; threads whose value is now null
        /// are filtered out by OfType.
        /// </summary>
        public static IEnumerable<WaitableContext> Values => _current.Values.OfType<WaitableContext>();

        /// <summary>
        /// Returns the current context's operation-specific context-data
        /// </summary>
        public static object Context => _current.Value?._context;

        /// <summary>
        /// Returns the current context
        /// </summary>
        public static WaitableContext Current => _current.Value;

        /// <summary>
        /// Performance measurement related members
        /// </summary>
        public static bool IsWorker => _current.Value?.GetIsWorker() ?? false;

        /// <summary>
        /// Default generator
        /// </summary>
        static WaitableContext() {
            // trackAllValues is required for _current.Values, which Values and GetDebugString rely
            // on.
            _current = new ThreadLocal<WaitableContext>(true);
        }

        /// <summary>
        /// Creates a new non-shared <see cref="WaitableContext"/>.
        /// </summary>
        /// <param name="interactive">Whether threads are allowed to block while this context is current.</param>
        /// <param name="api">The operation-specific context-data for this context.</param>
        public WaitableContext(bool interactive = true, object api = null) {
            _context = api;
            _canwait = interactive;

            _previous = _current.Value;
            // The context becomes current as soon as it is constructed, so creation and Dispose
            // are expected to bracket the scope, as in a using block.
            _current.Value = this;
            this.ThreadID = Thread.CurrentThread.ManagedThreadId;
        }

        protected static bool ShowWaiting => ClassTrace.IsTraceEnabled(typeof(WaitableContextWaiting));

        /// <summary>
        /// Return a string indicating all the <see cref="Context"/>s active currently.
        /// </summary>
        /// <returns>The string.</returns>
        public static string GetDebugString() {
            return Values.OfType<WaitableContext>().Select(e => "- " + e.ToString()).ToSeparatorList("\n");
        }

        /// <summary>
        /// Queries the current <see cref="WaitableContext"/> for allowing this thread to block.
        /// </summary>
        /// <param name="e">The <see cref="WaitableEvent"/> for which the thread tries to block.</param>
        /// <returns>Whether the current context allows blocking; true when there is no current context.</returns>
        public static bool CanWait(object e) {
            // With no context on this thread, waiting is always allowed.
            return Current?.CanWaitOverride(e) ?? true;
        }

        /// <summary>
        /// Informs the current <see cref="WaitableContext"/> about a thread just about to block, if any
        /// </summary>
        /// <param name="waithandle">The <see cref="WaitHandle"/> provided by the <see cref="WaitableEvent"/> the thread is about to be blocked on.</param>
        /// <param name="e">The <see cref="WaitableEvent"/> whose <see cref="WaitHandle"/> the thread is about to be blocked on.</param>
        public static void BeginWait(WaitHandle waithandle, object e) {
            if (Current != null) {
                // EventWaiting is set before the BeginWait hook runs, so overrides can see which
                // event is being waited on.
                Current.EventWaiting = e;
                if (ShowWaiting) {
                    Log.Create(LogSeverity.highlight).WithHeader($"M2937-22: wait for event [{e.GetType().FullName}].").WithStackTrace().Submit();
                }
                Current.BeginWait();
            }
        }

        /// <summary>
        /// Informs the current <see cref="Context"/> about an end of a block, if any
        /// </summary>
        public static void EndWait(WaitHandle waithandle) {
            if (Current != null) {
                // The EndWait hook runs only for a real handle, but EventWaiting is cleared either
                // way.
                if (waithandle != null) {
                    Current.EndWait();
                }
                Current.EventWaiting = null;
            }
        }

        /// <summary>
        /// Restores the environment to whatever it was prior to this context.
        /// </summary>
        public void Dispose() {
            // Current is the thread's top context, which is this instance only when disposal
            // follows creation order.
            if (Current != null) {
                Current.EventWaiting = null;
            }

            // The Dispose hook runs before the thread-local is restored, so overrides still see
            // this instance as Current.
            Dispose(true);
            _current.Value = _previous;
            _previous = null;
        }

        /// <summary>
        /// Performance measurement related members
        /// </summary>
        protected virtual bool GetIsWorker() => false;

        /// <summary>
        /// Should return whether the thread is about to block.
        /// </summary>
        /// <param name="e">The <see cref="WaitableEvent"/> on which the thread is about to block</param>
        /// <returns>Returns true when the thread's about to block, false when not allowed, and throws an exception when disallowed.</returns>
        protected virtual bool CanWaitOverride(object e) {
            // The default ignores e and returns the flag given at construction.
            return _canwait;
        }

        /// <summary>
        /// Called when any <see cref="WaitableEvent"/> begins to wait.
        /// </summary>
        protected virtual void BeginWait() {
        }

        /// <summary>
        /// Called when any <see cref="WaitableEvent"/> ends a wait: exit wait() or exception.
        /// </summary>
        protected virtual void EndWait() {
        }

        /// <summary>
        /// Release any references, return memory, cancel any outstanding pendings, or other as deemed appropriate.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
        }
    }

}
