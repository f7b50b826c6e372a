/*
 * Wraps one file of a collection manager in a state machine that moves through Initial, Opening,
 * Opened, Closing, Closed or Failed, and finally Final. Open and Close only queue events, and the
 * registered handlers change state. Entering Opening starts OpenWork on a task, which takes a lock
 * and then opens a stream; its OpenCompleteEvent leads to Opened. Entering Closing starts
 * CloseWork, which releases both, and its CloseCompleteEvent leads to Closed. Requests that arrive
 * mid-transition wait in two queues, which OnEnterState completes or replays on entering a settled
 * state, while Dispose drives the accessor through Closed to Final.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using Common;
using Stateful = Common.Stateful;
using DORLERIA.Collections.Data;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Diagnostics;

namespace DORLERIA.Collections
{
    /// <summary> Local thread-safe file accessor with shared/exclusive access enforcement. 
    /// Provides thread safety at the accessor level with local-only and collection-aware locking. </summary>
    /// <remarks> This implementation enforces shared/exclusive access at the accessor level:
    /// - Opening acquires a shared or exclusive lock on the file from the collection manager
    /// - Open requests made while the accessor is opening or closing are queued
    /// - Uses LockDomain.Local by default for local-only locking
    /// - Can be configured to use Collection domain for coordinated locking
    /// 
    /// NOTIFICATION STRATEGY: When the enablenotifications parameter is set, the accessor 
    /// subscribes to collection change events, filters the changes relevant to this file 
    /// and raises FileModified for them.</remarks>
    public class SynchronizedFileAccessor : Stateful.StatefulObject, IFileAccessor
    {
        #region StateBase classes
        /// <summary>
        /// Keeps the request that started the open, so OnEnterState can hand its Exclusive flag to
        /// OpenWork.
        /// </summary>
        private class Opening : Stateful.StatefulObject.StateBase
        {
            public OpenStartEvent E { get; }

            public Opening(OpenStartEvent e)
            {
                E = e;
            }
        }

        /// <summary>
        /// Holds the lock handle and stream that OpenWork produced; Content reads the stream from
        /// here.
        /// </summary>
        private class Opened : Stateful.StatefulObject.StateBase
        {
            public OpenCompleteEvent E { get; }

            public Opened(OpenCompleteEvent e)
            {
                E = e;
            }
        }

        /// <summary>
        /// Carries the same OpenCompleteEvent the Opened state held, so CloseWork knows which
        /// stream and lock handle to release.
        /// </summary>
        private class Closing : Stateful.StatefulObject.StateBase
        {
            public OpenCompleteEvent E { get; }

            public Closing(OpenCompleteEvent e)
            {
                E = e;
            }
        }

        private class Closed : Stateful.StatefulObject.StateBase
        {
            public Closed()
            {
            }
        }

        /// <summary>
        /// Derives from Closed, so every "State is Closed" test in this class also matches it;
        /// ProcessOpen can start a new open from it, but OnEnterState fails pending opens with
        /// Error instead of replaying them.
        /// </summary>
        private class Failed : Closed
        {
            public Exception Error { get; }

            public Failed(Exception error)
            {
                Error = error;
            }
        }

        #endregion

        #region Event classes
        /// <summary>
        /// Waitable: Open returns this event's Task, which completes when the request is served or
        /// rejected.
        /// </summary>
        private class OpenStartEvent : Stateful.StatefulObject.WaitableEventTaskBase<int>
        {
            public bool Exclusive { get; }

            public OpenStartEvent(bool exclusive)
            {
                Exclusive = exclusive;
            }
        }

        /// <summary>
        /// Once OpenWork queues this, the stream and lock handle belong to the state machine and
        /// are released only by CloseWork.
        /// </summary>
        private class OpenCompleteEvent : Stateful.StatefulObject.EventBase
        {
            public ILockHandle LockHandle { get; }
            public Stream Content { get; }

            public OpenCompleteEvent(ILockHandle lhandle, Stream content)
            {
                LockHandle = lhandle;
                Content = content;
            }
        }

        private class ModifiedEvent : Stateful.StatefulObject.EventBase
        {
            public Change C { get; }

            public ModifiedEvent(Change c)
            {
                C = c;
            }
        }

        private class CloseStartEvent : Stateful.StatefulObject.WaitableEventTaskBase<int>
        {
            public CloseStartEvent() : base()
            { }
        }

        private class CloseCompleteEvent : Stateful.StatefulObject.EventBase
        {
            private Exception Error { get; }

            public CloseCompleteEvent(Exception error)
            {
                Error = error;
            }
        }

        private class ErrorEvent : Stateful.StatefulObject.EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        private class DisposeEvent : Stateful.StatefulObject.EventBase
        {
            public DisposeEvent()
            {
            }
        }
        #endregion

        private readonly object _syncroot = new object();
        /// <summary>
        /// Open requests waiting for a settled state; completed on Opened, failed on Failed or
        /// after disposal, replayed on plain Closed.
        /// </summary>
        private readonly WaitableEventQueue<OpenStartEvent> _openwaiters;
        /// <summary>
        /// Close requests made while opening or closing; completed on Closed, replayed on Opened.
        /// </summary>
        private readonly WaitableEventQueue<CloseStartEvent> _closewaiters;
        private EventHandler _filemodified;

        public ICollectionManager Collections { get; }

        public Stream Content
        {
            get
            {
                // Only the Opened state exposes a stream; during Opening or Closing this throws
                // just as when closed.
                if (!(State is Opened s) || s.E.Content == null)
                    throw new InvalidOperationException("E4614-06: content unavailable when accessor is closed.");
                return s.E.Content;
            }
        }

        // Interface properties - accessor-level locking
        public LockDomain Domain { get; }
        public string FileName { get; }
        public bool IsOpen => State is Opened;
        protected bool WasDisposed { get; private set; }
        public FileMode Mode { get; }
        public FileAccess Access { get; }

        public event EventHandler FileModified
        {
            // The lock only protects the delegate field, which may be changed from any thread
            // while ProcessModified reads it.
            add { lock (_syncroot) _filemodified += value; }
            remove { lock (_syncroot) _filemodified -= value; }
        }

        /// <summary> Constructor for file accessor. </summary>
        /// <param name="collections"> Collection manager instance (required for all operations). </param>
        /// <param name="filename"> File name or path. </param>
        /// <param name="domain"> Lock coordination domain. </param>
        /// <param name="mode"> File open mode. </param>
        /// <param name="access"> File access mode. </param>
        /// <param name="enablenotifications"> Enable collection change notifications. </param>
        public SynchronizedFileAccessor(ICollectionManager collections, string filename, LockDomain domain = LockDomain.Local, FileMode? mode = null, FileAccess? access = null, bool enablenotifications = false)
        {
            // Normalising through PathBuilder makes the lock, the open and the change lookup all
            // use the same path form.
            FileName = ValidateFileName(filename);
            Collections = collections ?? throw new ArgumentNullException(nameof(collections));
            Domain = domain;
            // Without arguments the file is opened read-write and created if missing.
            Access = access ?? FileAccess.ReadWrite;
            Mode = mode ?? FileMode.OpenOrCreate;

            _openwaiters = new WaitableEventQueue<OpenStartEvent>();
            _closewaiters = new WaitableEventQueue<CloseStartEvent>();

            // Each event type maps to one handler, and all state changes happen inside these
            // handlers.
            AddHandler<OpenStartEvent>(ProcessOpen);
            AddHandler<OpenCompleteEvent>(ProcessOpenComplete);
            AddHandler<CloseStartEvent>(ProcessCloseStart);
            AddHandler<CloseCompleteEvent>(ProcessCloseComplete);
            AddHandler<ModifiedEvent>(ProcessModified);
            AddHandler<DisposeEvent>(ProcessDispose);
            AddHandler<ErrorEvent>(ProcessError);

            // The subscription is removed when the accessor enters Final.
            if (enablenotifications)
                Collections.CollectionChanged += OnCollectionChanged;
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAFileAccessorVerboseTraceFlag));
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIAFileAccessorEventsTraceFlag));

        private string ValidateFileName(string argument)
        {
            argument = argument ?? throw new ArgumentNullException(nameof(argument));
            return PathBuilder.Parse(argument).ToPath();
        }

        // ---- Internal Stateful Methods -------------
        protected override void Dispose(bool disposing)
        {
            // The flag must be set before the close is queued: it makes ProcessCloseStart go
            // straight to Final from Initial or Closed, and makes Closed queue a DisposeEvent.
            WasDisposed = true;
            QueueEvent(new CloseStartEvent());
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            // The lock wait and file open run off the event path, and their outcome comes back as
            // an OpenCompleteEvent or ErrorEvent.
            if (snew is Opening op)
                Task.Factory.StartNew(() => OpenWork(op.E));
            else if (State is Opened)
            {
                // Every queued open completes without error, exclusive or shared alike, since they
                // share the lock taken by the first request.
                _openwaiters.Complete();
                // Close requests made while opening are replayed now that the file is open.
                _closewaiters.Requeue(e => QueueEvent(e));
            }
            else if (State is Closing cs)
                Task.Factory.StartNew(() => CloseWork(cs.E));
            else if (State is Closed)
            {
                // Close waiters complete first; then pending opens either fail or, on a plain
                // close, are replayed, so the first replayed request finds Closed and starts a new
                // Opening.
                _closewaiters.Complete();
                if (WasDisposed)
                {
                    QueueEvent(new DisposeEvent());
                    _openwaiters.Complete(new ObjectDisposedException(nameof(SynchronizedFileAccessor)));
                }
                else if (State is Failed fs)
                    _openwaiters.Complete(fs.Error);
                else
                    _openwaiters.Requeue(e => QueueEvent(e));
            }
            else if (State is Final)
                Collections.CollectionChanged -= OnCollectionChanged;
        }

        /// <summary>
        /// For example, Open(true) during Closing is queued, replayed on Closed, and ProcessOpen
        /// then moves to Opening with that request.
        /// </summary>
        private void ProcessOpen(OpenStartEvent e)
        {
            bool success = false;
            Exception error = null;
            try
            {
                if (State is Closed || State is Initial)
                {
                    success = _openwaiters.Enqueue(e);
                    SetState(new Opening(e));
                }
                else if (State is Opening)
                {
                    success = _openwaiters.Enqueue(e);
                }
                else if (State is Closing)
                {
                    success = _openwaiters.Enqueue(e);
                }
                else if (!(State is Opened))
                    throw new InvalidOperationException($"E4842-15: can not open in state [{State}].");
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // Requests not queued complete here: with an exception when the state forbids opening,
            // or with no error when the accessor is already Opened.
            if (!success)
                e.Complete(error);
        }

        private void ProcessOpenComplete(OpenCompleteEvent e)
        {
            // A completion that arrives outside Opening is only reported, and its stream and lock
            // handle are not released here.
            if (State is Opening)
                SetState(new Opened(e));
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessModified(ModifiedEvent e)
        {
            EventHandler handler;
            lock (_syncroot)
            {
                // The delegate is copied under the lock and invoked outside it, so subscriber code
                // never runs while the lock is held.
                handler = _filemodified;
            }
            handler?.Invoke(this, EventArgs.Empty);
        }

        private void ProcessCloseStart(CloseStartEvent e)
        {
            bool success = false;
            // Only an Opened accessor starts real close work; closes during Opening wait until
            // Opened and are then replayed.
            if (State is Opened op)
            {
                success = _closewaiters.Enqueue(e);
                SetState(new Closing(op.E));
            }
            else if (State is Closing || State is Opening)
                success = _closewaiters.Enqueue(e);
            else if (WasDisposed && (State is Initial || State is Closed))
                SetState(new Final());
            else if (!(State is Initial) && !(State is Failed) && !(State is Closed))
                ReportUnhandledEvent(e);

            // Closes on an accessor that is already Initial, Closed or Failed complete at once
            // without error.
            if (!success)
                e.Complete();
        }

        private void ProcessCloseComplete(CloseCompleteEvent e)
        {
            // Moving to Closed makes OnEnterState settle both waiter queues.
            if (State is Closing)
                SetState(new Closed());
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessDispose(DisposeEvent e)
        {
            // Queued by OnEnterState on reaching Closed after Dispose; the move to Final drops the
            // collection subscription.
            if (State is Closed)
                SetState(new Final());
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessError(ErrorEvent e)
        {
            // Entering Failed runs the Closed branch of OnEnterState, which fails every pending
            // open with this error.
            if (!(State is Failed))
                SetState(new Failed(e.Error));
            else if (!(State is Final))
                ReportUnhandledEvent(e);
        }

        // ---- Public API -------------
        public Task Open(bool exclusive)
        {
            // A read-only accessor may still take an exclusive lock; only a warning is written.
            if (exclusive && (this.Access & FileAccess.Write) == 0)
                Warning(true, "W4620-12: acquiring exclusive access on read-only file.");
            return QueueEvent(new OpenStartEvent(exclusive)).Task;
        }

        public Task Close()
        {
            return QueueEvent(new CloseStartEvent()).Task;
        }

        // ---- Private Implementation -------------
        private async void OpenWork(OpenStartEvent e)
        {
            Stream content = null;
            ILockHandle lhandle = null;
            try
            {
                // The lock is obtained before the file is opened, so no stream exists without a
                // held lock.
                lhandle = await Collections.Lock(this.FileName, e.Exclusive, Domain).GetHandle();

                content = await Collections.OpenFile(this.FileName, Mode, Access);

                Trace(Verbose, $"M5126-12: open  [{content}] file {FileName.Quote()} ...");
                QueueEvent(new OpenCompleteEvent(lhandle, content));
                // Clearing the locals hands ownership to the event, so the finally block skips
                // them; if OpenFile throws after the lock was taken, the finally block releases
                // the lock.
                content = null;
                lhandle = null;
            }
            catch (Exception ex)
            {
                Warning(true, $"W4614-07: open error [{ex.GetType().Name}]:", ex);
                QueueEvent(new ErrorEvent(ex));
            }
            finally
            {
                content?.Dispose();
                lhandle?.Dispose();
            }
        }

        private void CloseWork(OpenCompleteEvent e)
        {
            Exception error = null;
            try
            {
                Trace(Verbose, $"M5126-12: close [{e.Content}] ...");
                try
                {
                    // The stream is disposed before the lock is released, and the finally block
                    // releases the lock even if disposing the stream throws.
                    e.Content.Dispose();
                }
                finally
                {
                    e.LockHandle.Dispose();
                }
            }
            catch (Exception ex)
            {
                Warning(true, $"W4614-08: closing error: {ex.Message}", ex);
            }

            // Queued on success and failure alike, so the accessor always leaves Closing and close
            // waiters complete.
            QueueEvent(new CloseCompleteEvent(error));
        }

        private void OnCollectionChanged(object sender, NamespaceEventArgs e)
        {
            // Only changes that ExtractChange finds for this file's normalised name raise
            // FileModified; change sets without it are ignored.
            if (e.ChangeSet is { } set && set.ExtractChange(this.FileName) is { } change)
            {
                Trace(Verbose, $"R5118-01: file {FileName.Quote()} changed ...");
                QueueEvent(new ModifiedEvent(change));
            }
        }
    }
}
