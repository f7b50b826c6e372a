/*
 * Base for work items that the repository manager's IO dispatcher runs, each producing an R
 * through an awaitable Task. Construction assigns an ID, a fresh R and a completion source. Start
 * returns the awaitable and calls OnStart, which by default hands the task to the dispatcher.
 * SetComplete records the error and notifies the dispatcher only when WasDispatched is set. It
 * then notifies any attached IoContext and finally resolves or faults the Task.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using DORLERIA.Diagnostics;
using DORLERIA.Repositories;
using DORLERIA.Streams.IO;
using Common;

namespace DORLERIA.Streams.Abstract
{
    /// <summary>
    /// Base class for tasks dispatched by the repository-io dispatcher.
    /// </summary>
    public abstract class RepositoryTask<R> : IIoDispatcherTask where R : new()
    {
        #region construction
        /// <summary>
        /// R needs a parameterless constructor so that Result starts as an empty object that
        /// subclasses fill in before completing. The completion source carries this task as its
        /// AsyncState.
        /// </summary>
        public RepositoryTask()
        {
            ID = ObjectIDFactory.Allocate();
            CompletionSource = new TaskCompletionSource<R>(this);
            Result = new R();
        }

        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryTaskVerboseTraceFlag));

        protected virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryIOTraceFlag));

        protected virtual bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIAWarningsTraceFlag));


        /// <summary>
        /// Status
        /// </summary>
        public R Result { get; protected set; }

        /// <summary>
        /// SetComplete reads this to decide whether to notify the dispatcher, so it should be true
        /// only for tasks the dispatcher holds.
        /// </summary>
        public bool WasDispatched { get; set; }

        public IoContext CIO { get; set; }

        public Exception Error { get; protected set; }

        public int ID { get; }

        public virtual bool IsIO => false;

        protected TaskCompletionSource<R> CompletionSource { get; }

        protected RepositoryManager Manager => RepositoryManager.Instance;
        #endregion

        #region trace+query

        public override string ToString() => GetType().Name.TrimSuffix("Task") + "(" + ID + ")";
        /// <summary>
        /// Prefixes depth spaces so that nested tasks indent; for example, depth 2 gives two
        /// leading spaces.
        /// </summary>
        public virtual string ToDebugString(int depth = 0) => new string(' ', depth) + ToString();

        /// <summary>
        /// Miscellaneous trace function which is only compiled in when the DEBUG symbol is defined
        /// </summary>
        /// <param name="condition">enable flag</param>
        /// <param name="message">trace message</param>
        /// <param name="data">payload</param>
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Trace(true, LogSeverity.debug, message, data);
        }

        [Conditional("DEBUG")]
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        protected void Check(bool condition, string message = null)
        {
            if (!condition)
                throw new ApplicationException(message ?? "M4293-05: repository task check error.");
        }

        #endregion

        #region dispose hooks

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empty hook for subclasses that hold resources. Dispose calls it with true and then
        /// suppresses finalization.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion

        #region functions

        public Task<R> Start()
        {
            var task = CompletionSource.Task;
            OnStart();
            return task;
        }

        public virtual void Begin()
        {
        }


        /// <summary>
        /// Call this exactly once per task, because the completion source throws on a second
        /// SetResult or SetException. The dispatcher and IoContext are notified before the Task
        /// resolves, so both already see the task as finished when awaiting code resumes.
        /// </summary>
        public virtual void SetComplete(Exception error = null)
        {
            Error = error;

            // mark task as complete with the dispatcher
            if (WasDispatched)
                Manager.IoDispatcher.Complete(this);

            if (CIO != null)
            {
                CIO.ReportTask(this, error);
            }

            // complete the awaitable task
            if (error == null)
            {
                CompletionSource.SetResult(Result);
            }
            else
            {
                // Logged only under verbose tracing. The header carries the pruned message and the
                // full exception goes along as data.
                Warning(Verbose, "W4302-25: DORLERIA repository task [" + this + "] failed: " + Error.PruneToSignificant().Message, Error);
                CompletionSource.SetException(error);
            }
        }

        /// <summary>
        /// Default start path, which queues the task with the dispatcher. Overrides can run the
        /// task some other way.
        /// </summary>
        protected virtual void OnStart() => Manager.IoDispatcher.Start(this);

        #endregion

    }
}
