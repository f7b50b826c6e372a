using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

using Common;
using Common.Statistics;
using Common.Stateful;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Network.Abstract;
using DRATAVEL.SQL;
using DRATAVEL.Security;

namespace DRATAVEL.Jobs
{
    /// <summary>
    /// <para>The CUBE4453 job manager is a background task that dequeues rows from the CUBEJobs
    /// queue, instanciates the <see cref="ICUBE4453Job" /> that matches the respective
    /// JobType column value, executes it, and discards it.</para>
    /// <para>The class implements a finite state machine with three main states,
    /// <see cref="IdleState"/>, <see cref="FetchingState"/>, and <see cref="WorkingState"/>.</para>
    /// </summary>
    public partial class CUBE4453JobManager : StatefulObject
    {
        // Construction

        /// <summary>
        /// Creates a new <see cref="CUBE4453JobManager"/>; note that the manager is
        /// inactive until <see cref="Start"/> is called.
        /// </summary>
        public CUBE4453JobManager(IWebDispatcher dispatcher)
        {
            // A null dispatcher fails here rather than later, when GetConnection is first used by
            // the database accessor.
            this.Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this.Scheduler = new TimerScheduler();

            // Every database call made by the manager and its jobs runs under this fixed user
            // name.
            this.Ticket = new AuthorizationTicket() { UserName = "job-manager" };
            // Lazy so no connection is requested until the first fetch, which runs on a
            // thread-pool task.
            this._database = new Lazy<IDRATAVELDA>(() => new DRATAVELDatabaseAccessor(GetConnection, this.Ticket, null));
            this._jobqueue = new Queue<JobStatus>();

            this._syncwaiters = new WaitableEventQueue<SynchronizeEvent>();
            this._disposewaiters = new WaitableEventQueue<DisposeEvent>();

            // Each event type the manager reacts to needs a handler here; an event with no handler
            // registered is not processed by this class.
            this.AddHandler<StartEvent>(ProcessStart);
            this.AddHandler<FetchCompleteEvent>(ProcessFetchComplete);
            this.AddHandler<ExecuteNextEvent>(ProcessExecuteNext);
            this.AddHandler<ExecuteCompleteEvent>(ProcessExecuteComplete);
            this.AddHandler<SynchronizeEvent>(ProcessSynchronize);
            this.AddHandler<DisposeEvent>(ProcessDispose);
        }

        // instance methods
        #region Implementation

        /// <summary>
        /// Called when entering a <see cref="StatefulObject.StateBase" />; if the new state is
        /// <see cref="FetchingState" /> (or <see cref="WorkingState" />), queue the appropriate
        /// <see cref="StatefulObject.EventBase" /> depending on the state argument.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            // The base class must see the new state first; the branches below only queue follow-up
            // work.
            base.OnEnterState(snew);

            if (snew is FetchingState)
            {
                // The fetch runs off the manager thread and returns its result as a
                // FetchCompleteEvent.
                Task.Factory.StartNew(FetchWork);
            }
            else if (snew is WorkingState)
            {
                QueueEvent(new ExecuteNextEvent());
            }
            else if (snew is IdleState)
            {
                // Entering idle releases every Synchronize caller waiting for the queue to drain.
                this._syncwaiters.Complete();
            }
            else if (snew is Final) // disposing
            {
                // Dispose waiters are released before the base cleanup so the waiting Dispose call
                // can return.
                this._disposewaiters.Complete();
                base.Dispose(true);
            }
        }

        /// <summary>
        /// Processes <see cref="StartEvent"/> by starting the manager by transitioning to
        /// <see cref="FetchingState"/> (or ignoring the event of the manager is already started).
        /// </summary>
        private void ProcessStart(StartEvent e)
        {
            // Only the first Start has an effect; a later Start finds the manager past Initial and
            // is ignored.
            if (this.State is Initial)
            {
                SetState(new FetchingState());
            }
        }

        /// <summary>
        /// Processes <see cref="FetchCompleteEvent"/> by moving to the <see cref="WorkingState"/>
        /// if a job was fetched, or to the <see cref="IdleState"/> if no jobs were queued.
        /// </summary>
        private void ProcessFetchComplete(FetchCompleteEvent e)
        {
            if (this.State is FetchingState)
            {
                // A dispose that arrived during the fetch is honoured here, and the fetched jobs
                // are dropped.
                if (_wasdisposed)
                {
                    SetState(new Final());
                }
                else if (e.Result.Jobs is List<JobStatus> jl && 0 < jl.Count)
                {
                    foreach (JobStatus js in e.Result.Jobs)
                    {
                        _jobqueue.Enqueue(js);
                    }

                    SetState(new WorkingState());
                }
                else
                {
                    SetState(new IdleState());
                }
            }
            else ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Processes <see cref="ExecuteNextEvent"/> by dequeing a job and scheduling it for execution;
        /// if the property <see cref="_jobqueue"/> is empty, fetch more work from the server instead.
        /// </summary>
        private void ProcessExecuteNext(ExecuteNextEvent e)
        {
            if (this.State is WorkingState)
            {
                // Checked before dequeuing, so a pending dispose stops the run even with jobs
                // still queued.
                if (_wasdisposed)
                {
                    SetState(new Final());
                }
                else if (0 < _jobqueue.Count)
                {
                    // dequeue a job that we haven't executed yet.

                    JobStatus job = _jobqueue.Dequeue();

                    // note that we default LastFetched to zero at startup, which should
                    // only fetch jobs that are past due time; the server is responsible
                    // for updating job status.

                    this.LastFetched = job.DueTime;

                    // let the thread pool figure out when to run the TPL task;
                    // the continuation will take us back to the manager thread.

                    Task.Factory.StartNew(() => ExecuteWork(job));
                }
                else SetState(new FetchingState());
            }
            else ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Processes <see cref="ExecuteCompleteEvent" /> by queueing the next job
        /// for execution.
        /// </summary>
        private void ProcessExecuteComplete(ExecuteCompleteEvent e)
        {
            if (this.State is WorkingState)
            {
                // A dispose that arrived while a job was running takes effect once that job
                // completes.
                if (_wasdisposed)
                {
                    SetState(new Final());
                }
                else
                {
                    QueueEvent(new ExecuteNextEvent());
                }
            }
            else ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Processes <see cref="SynchronizeEvent"/> by waiting for the work to complete
        /// (e.g. when the manager is in <see cref="IdleState"/>). Note that
        /// acquiring the lock requires that the <see cref="StatefulObject.Final"/> didn't happen.
        /// </summary>
        private void ProcessSynchronize(SynchronizeEvent e)
        {
            bool wait = false;
            Exception error = null;

            try
            {
                // Waking from idle makes the caller wait for one more fetch, so Synchronize
                // returns only after the queue has been found empty again.
                if (this.State is IdleState)
                {
                    // avoid dead lock

                    SetState(new FetchingState());
                }

                if (this.State is FetchingState || this.State is WorkingState)
                {
                    this._syncwaiters.Enqueue(e);
                    wait = true;
                }
                else throw new InvalidOperationException($"E4454-03: cannot synchronize in state [{this.State}].");
            }
            catch (Exception ex) // already in final state or locked
            {
                error = ex;
            }

            // A caller that was not queued is completed at once, with the error if there was one,
            // so its task never stays pending.
            if (!wait) e.Complete(error); // avoid locking forever
        }

        /// <summary>
        /// Set when a dispose arrives during a fetch or a job; the completion handlers then move to
        /// Final instead of going on.
        /// </summary>
        private bool _wasdisposed;

        /// <summary>
        /// Processes a <see cref="DisposeEvent"/> by notifying all listeners the item was dispositioned.
        /// </summary>
        private void ProcessDispose(DisposeEvent e)
        {
            bool wait = false;

            // A fetch or job task is still running, so the dispose waiter is released by that
            // task's completion through Final.
            if (this.State is WorkingState || this.State is FetchingState)
            {
                // let the continuation on the task scheduler thread deal with the work queue

                wait = this._disposewaiters.Enqueue(e);
                _wasdisposed = true;
            }

            // Also covers idle and initial, where nothing is in flight.
            else if (!(this.State is Final))
            {
                SetState(new Final());
            }

            if (!wait)
            {
                e.Complete(null);
            }
        }

        /// <summary>
        /// Disposes the managed resources in this instance.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Blocks until the dispose event is processed, so this must not run on the manager's
            // own thread.
            EnsureNotProcessing(); // only one thread may call Dispose()
            QueueEvent(new DisposeEvent()).Wait();
        }

        /// <summary>
        /// Starts the manager by queueing a <see cref="StartEvent"/>.
        /// </summary>
        public void Start() => QueueEvent(new StartEvent());

        /// <summary>
        /// Returns a task that completes when the manager has run out of work.
        /// </summary>
        public Task Synchronize() => QueueEvent(new SynchronizeEvent()).Task;
        #endregion

        // instance properties

        /// <summary>
        /// A function that returns a writable <see cref="IDbConnection" /> suitable for
        /// executing database reads and writes, as provided by the dispatcher.
        /// </summary>
        public Func<IDbConnection> GetConnection => this.Dispatcher.GetConnection;

        public IAuthorizationTicket Ticket { get; }
        protected IDRATAVELDA Database => this._database.Value;
        protected IWebDispatcher Dispatcher { get; }
        /// <summary>
        /// Starts at the default DateTime and is then set to the due time of the last job dequeued,
        /// which bounds the next fetch.
        /// </summary>
        protected DateTime LastFetched { get; private set; }
        protected TimerScheduler Scheduler { get; }

        #region State/Event classes

        private class StartEvent : EventBase
        {
            public StartEvent() : base()
            {
            }
        }

        /// <summary>
        /// The idle phase state indicates there was no work to do.
        /// </summary>
        private class IdleState : StateBase
        {
            public IdleState() : base()
            {
            }
        }

        private class FetchingState : StateBase
        {
            public FetchingState() : base()
            {
            }
        }

        private class FetchCompleteEvent : EventBase
        {
            /// <summary>
            /// May hold a null Jobs list; the fetch-complete handler treats that the same as an
            /// empty one.
            /// </summary>
            public JobStatusCollection Result { get; }

            public FetchCompleteEvent(JobStatusCollection result) : base()
            {
                this.Result = result;
            }
        }

        /// <summary>
        /// Queued when a fetch fails; this class registers no handler for it.
        /// </summary>
        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error) : base() { this.Error = error; }
        }

        /// <summary>
        /// The working state indicates fetched jobs are queued for execution.
        /// </summary>
        private class WorkingState : StateBase
        {
            public WorkingState() : base()
            { }
        }

        private class ExecuteNextEvent : EventBase
        {
            public ExecuteNextEvent() : base() { }
        }

        private class ExecuteCompleteEvent : EventBase
        {
            public Exception Error { get; }
            public JobResult Result { get; }
            public ExecuteCompleteEvent(Exception error, JobResult jr) : base() { this.Error = error; this.Result = jr; }
        }

        /// <summary>
        /// Waitable events let callers of Synchronize and Dispose block on the outcome.
        /// </summary>
        private class SynchronizeEvent : WaitableEventTaskBase<int> { }
        private class DisposeEvent : WaitableEventTaskBase<int> { }
        #endregion
    }

    /// <summary>
    /// Job context object to be passed to each job type's Execute method.
    /// </summary>
    public class JobContext
    {
        /// <summary>
        /// These fields are filled in per job before Execute is called.
        /// </summary>
        public DRATAVEL.IDRATAVELDA Database;
        public IWebDispatcher Dispatcher;
        public JobStatus Status;
    }
}
