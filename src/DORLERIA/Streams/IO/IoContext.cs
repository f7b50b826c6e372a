/*
 * Keeps a per-thread stack of nested I/O contexts and tracks the dispatcher tasks started under
 * them. Creating a context makes it the thread's current context and links it to its parent.
 * Disposing it restores the previous context. Every task registered through any context is held by
 * the top-most context, which reports Completed to IoContextMonitor once it has been disposed and
 * its last task has reported. Download requests walk from a context up to the root, so each
 * context's DownloadRequest handlers can add repository locations to one shared result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DORLERIA.Diagnostics;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Diagnostics;
using Common;

namespace DORLERIA.Streams.IO
{
    /// <summary>
    /// Stream I/O context base class.
    /// </summary>
    public abstract class IoContext : IDisposable
    {
        /// <summary>
        /// The context most recently created and not yet disposed on the calling thread, or null
        /// outside any context.
        /// </summary>
        public static IoContext Current
        {
            get { return _current.Value; }
        }

        protected int ID { get; }

        protected bool Verbose
        {
            get { return ClassTrace.IsTraceEnabled(typeof(AONIOContextTraceFlag)); }
        }

        protected bool ShowDownload
        {
            // True when verbose context tracing or repository download tracing is enabled.
            get { return Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryDownloadTraceFlag)); }
        }

        /// <summary>
        /// Label provides short display form: [SIO(label)].
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// Parent links a context to the one it was nested in, and Top is the root of that chain,
        /// where all task bookkeeping is kept.
        /// </summary>
        protected IoContext Parent { get; }
        protected IoContext Top { get; }

        public bool IsTop
        {
            get { return this == Top; }
        }

        public int NestingLevel
        {
            // Counts the links up to the root: a root is 0, its child 1, a grandchild 2.
            get { return Parent == null ? 0 : 1 + Parent.NestingLevel; }
        }

        public override string ToString()
        {
            return $"SIO({ID}, {Label})";
        }

        public IoContext(string label = null, IoContext parent = null)
        {
            ID = ObjectIDFactory.Allocate();
            Label = label;
            // Without an explicit parent, the thread's current context becomes the parent, so
            // nested using blocks build the chain automatically.
            Parent = parent ?? _current.Value;
            Top = Parent == null ? this : Parent.Top;
            Check(Top != null);
            // Pushes this context. The previous one is kept so Dispose can pop back to it, so
            // contexts must be disposed on their creating thread in reverse order of creation.
            _previous = _current.Value;
            _current.Value = this;
            _tasks = new HashSet<IIoDispatcherTask>();
            IoContextMonitor.Report(this, IoContextStatusCode.Created, null);
        }

        /// <summary>
        /// Calls are removed from non-DEBUG builds, argument evaluation included.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        protected void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "M4315-09: I/O context check.");
            }
        }

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            // --- O(5): do not override the finalizer because this class is actually a managed resource.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Locks the task set so that the disposed flag and the task count are read
            // consistently with TaskReport.
            lock (_tasks)
            {
                // The guard makes repeated Dispose calls harmless: the pop and the report happen
                // only once.
                if (!_wasdisposed)
                {
                    _wasdisposed = true;
                    // --- pop-up
                    _current.Value = _previous;
                    // If no tasks are pending, the context is Completed now. Otherwise it is only
                    // Disposed, and TaskReport sends Completed when the last task finishes.
                    IoContextMonitor.Report(this, _tasks.Count == 0 ? IoContextStatusCode.Completed : IoContextStatusCode.Disposed, null);
                }
            }
        }

        #endregion IDisposable implementation

        #region Enumeration

        /// <summary>
        /// ONLY ENUMERATE THE ANCESTORS: NOT THE SELF (FIRST) ONE!
        /// </summary>
        public static IEnumerable<T> GetAncestors<T>()
        {
            // Starts at the current context's parent, so the current context itself is never
            // yielded. Yields only ancestors that are of type T, nearest first.
            for (IoContext e = Current == null ? null : Current.Parent ; e != null ; e = e.Parent)
            {
                if (e is T match)
                {
                    yield return match;
                }
            }
        }

        #endregion Enumeration

        #region Hub functions

        public static void AddTask(IIoDispatcherTask task)
        {
            // Without a current context on this thread, the task cannot be registered, and
            // NotSupportedException is thrown.
            var cio = Current;
            if (cio != null)
            {
                cio.RegisterTask(task);
                return;
            }
            throw new NotSupportedException("E4304-06: I/O context unavailable.");
        }

        public static FragmentationParameters GetDefaultFragmentationParameters()
        {
            return new FragmentationParameters();
        }

        public static FragmentationParameters GetFragmentationParameters()
        {
            // Takes the first non-null Fragmentation from the current context, then from its
            // RepositoryWriteContext ancestors, nearest first. If none is set, fresh defaults are
            // used.
            return new[] { Current }.OfType<Contexts.RepositoryWriteContext>().Concat(GetAncestors<Contexts.RepositoryWriteContext>()).Select(e => e.Fragmentation).OfType<FragmentationParameters>().FirstOrDefault() ?? GetDefaultFragmentationParameters();
        }

        public void RegisterTask(IIoDispatcherTask task)
        {
            // A task that already has a context is only logged. It is then reassigned to this
            // context, not rejected.
            if (task.CIO != null)
            {
                Log.CreateRestraint().WithHeader($"R4316-02: @RegisterTask task [{task}] was already registered.").WithStackTrace().Submit();
            }
            task.CIO = this;
            // Registration always goes to the root, so only the root's task set ever holds tasks.
            Top.TaskAdd(task);
        }

        public void ReportTask(IIoDispatcherTask task, Exception error = null)
        {
            // Completion is reported to the root, matching where RegisterTask stored the task.
            Top.TaskReport(task, error);
        }

        public DownloadRequestEventArgs TriggerDownloadRequest2(byte[] streamkey)
        {
            var chain = new List<IoContext>();
            var result = new DownloadRequestEventArgs(streamkey);            
            // Visits this context and then each ancestor up to the root, all adding to the same
            // result.
            for (IoContext e = this ; e != null ; e = e.Parent)
            {
                try
                {
                    // A handler that throws is logged and skipped, so later contexts in the chain
                    // still get their turn.
                    e.ProcessDownloadRequest(result);
                }
                catch (Exception ex)
                {
                    Log.CreateWarning().WithHeader($"W4313-05: context [{e}] download handler error ignored:").WithData(ex).Submit();
                }
                chain.Add(e);
            }
            if (Verbose)
            {
                // A lookup that found no locations is logged as a warning rather than as verbose
                // output.
                Log.Create(result.Repositories.Count == 0 ? LogSeverity.Warning : LogSeverity.Verbose).
                    WithHeader($"M4313-57: stream {streamkey.To20String()} context [{this}] download found {result.Repositories.Count} locations:").
                    WithFormattedData(result).WithData(chain.ToSeparatorList("\n")).WithStackTrace().Submit();
            }
            return result;
        }

        private void TaskAdd(IIoDispatcherTask task)
        {
            // Only the root may hold tasks, and any other context fails this check.
            Check(this == Top);
            lock (_tasks)
            {
                _tasks.Add(task);
            }
        }

        private void TaskReport(IIoDispatcherTask task, Exception error)
        {
            lock (_tasks)
            {
                // Only a task that was actually in the set can trigger completion, so a duplicate
                // report does nothing.
                if (_tasks.Remove(task))
                {
                    if (_tasks.Count == 0)
                    {
                        // --- all I/O tasks from this context completed.
                        if (_wasdisposed)
                        {
                            IoContextMonitor.Report(this, IoContextStatusCode.Completed, error);
                        }
                    }
                }
            }
        }

        #endregion Hub functions

        #region Virtual methods

        /// <summary>
        /// Raises DownloadRequest for this context. Overrides can add locations in another way.
        /// </summary>
        protected virtual void ProcessDownloadRequest(DownloadRequestEventArgs result)
        {
            if (DownloadRequest != null)
            {
                DownloadRequest(this, result);
            }
        }

        #endregion Virtual methods

        public event DownloadRequestEventHandler DownloadRequest;

        #region Implementation

        private readonly HashSet<IIoDispatcherTask> _tasks;
        private IoContext _previous;
        private bool _wasdisposed;
        /// <summary>
        /// Gives each thread its own current context, so contexts on different threads do not see
        /// each other.
        /// </summary>
        private static readonly ThreadLocal<IoContext> _current = new ThreadLocal<IoContext>();

        #endregion Implementation
    }
}
