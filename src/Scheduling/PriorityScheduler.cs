/*
 * Runs queued work items on a bounded set of background threads, serving waiting items in the sort
 * order of their priority keys. Schedule and the worker threads' ReportIdle both take _syncroot
 * and then call FlushQueues. FlushQueues may start one new thread and then pairs parked threads
 * with the first item of the first non-empty queue. A worker runs its item, then asks ReportIdle
 * whether to continue. ReportIdle parks it and hands it the next item while work remains, and
 * otherwise drops it from the thread set so that it exits. Queue objects are kept per priority for
 * reuse and for the statistics that GetStatus reports.
 */
using Common;
using Scheduling.Diagnostics;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace Scheduling
{
    /// <summary>
    /// Implements a scheduler that runs work items on a bounded pool of
    /// OS threads.
    /// Each work item is scheduled with a given priority, and queued items
    /// are serviced in priority order. When no work is pending, a worker
    /// thread reporting idle leaves the pool and terminates.
    /// </summary>
    class PriorityScheduler : Scheduler
    {
        /// <summary>
        /// The thread limit is lazy, so its log message is written once, on the first read of
        /// LimitOfWorkerThreads.
        /// </summary>
        public PriorityScheduler()
        {
            _queues = new SortedList<Priority, WorkQueue>();
            _idlequeues = new SortedList<Priority, WorkQueue>();
            _limitofworkerthreads = new Lazy<int>(
                () => ValidateLimitOfWorkerThreads()
            );

            _idlethreads = new Stack<WorkerThread>();
            _threads = new HashSet<WorkerThread>();
        }

        protected bool Verbose => ShowVerbose
            || ClassTrace.IsTraceEnabled(typeof(PriorityScheduler));

        protected static bool ShowOverflow => ShowVerbose
            || ClassTrace.IsTraceEnabled(typeof(Diagnostics.SchedulerOverflowTraceFlags));

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are removed from builds that
        /// do not define DEBUG.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void Trace(string message)
        {
            if(Verbose) {
                Log.CreateDebug()
                   .WithHeader("[{0,-30}] {1}", this, message)
                   .Submit();
            }
        }

        /// <summary>
        /// The limit is fixed at 8; the processor count appears only in the log message.
        /// </summary>
        private int ValidateLimitOfWorkerThreads()
        {
            var limit = 8;
            Log.Create(LogSeverity.forward)
               .WithHeader($"M3704-07: using {limit} scheduler threads " +
                           $"on {Environment.ProcessorCount} cpu(s).")
               .Submit();

            return limit;
        }

        /// <summary>
        /// Enqueueing and flushing happen under one lock, so the item may already be handed to a
        /// worker before Schedule returns.
        /// </summary>
        public override void Schedule(WorkItem item)
        {
            lock(_syncroot) {
                GetQueue(item.Priority, create: true).Enqueue(item);
                FlushQueues();
            }
        }

        /// <summary>
        /// Reports from _idlequeues, which holds every queue ever created, so priorities with
        /// nothing waiting still appear, with WaitingCount 0.
        /// </summary>
        public override SchedulerQueueInfo[] GetStatus()
        {
            lock(_syncroot) {
                return (from q in _idlequeues
                        select new SchedulerQueueInfo {
                            Priority     = (Priority)q.Key,
                            WaitingCount = q.Value.Count,
                            MaximumCount = q.Value.MaximumCount,
                            TotalCount   = q.Value.TotalCount
                        }).ToArray();
            }
        }

        private bool AreThreadsIdle => 0 < _idlethreads.Count;

        /// <summary>
        /// Effective maximum number of threads that will be reserved
        /// for executing work items.
        /// </summary>
        public int LimitOfWorkerThreads => _limitofworkerthreads.Value;

        /// <summary>
        /// Returns true only while work is still queued and fewer than the limit of threads are
        /// parked. The thread is pushed and FlushQueues runs in the same lock, and _queues is known
        /// to be non-empty. _idlethreads is a stack, so this thread is popped first and its signal
        /// is already set when it loops back to WaitOne. Otherwise the thread leaves _threads,
        /// which frees a slot that a later FlushQueues can fill, and its Run loop ends.
        /// </summary>
        private bool ReportIdle(WorkerThread thread)
        {
            var isidle = false;

            lock(_syncroot) {
                if((0 < _queues.Count)
                 && (_idlethreads.Count < LimitOfWorkerThreads)
                ) {
                    _idlethreads.Push(thread);
                    FlushQueues();
                    isidle = true;
                }
                else {
                    isidle = false;
                    _threads.Remove(thread);
                }
            }

            return isidle;
        }

        /// <summary>
        /// Maximum number of queued items that each scheduling queue will
        /// hold before we complain about being overwhelmed.
        /// </summary>
        public const int LimitOfQueuedItems = 32;

        /// <summary>
        /// Callers must hold _syncroot. A call starts at most one thread, and only when nothing is
        /// parked and the thread count is under the limit. For example, with 3 items queued, no
        /// parked thread and 2 of 8 threads alive, one thread is created and given one item. The
        /// other two items wait until workers report idle.
        /// </summary>
        private void FlushQueues()
        {
            if(0 < _queues.Count                    // some work to do
             && (_idlethreads.Count == 0)           // no thread is idle
             && (_threads.Count < LimitOfWorkerThreads)
            ) {
                var thread = new WorkerThread(this);
                _idlethreads.Push(thread);
                _threads.Add(thread);
            }

            while((0 < _idlethreads.Count)
               && (0 < _queues.Count) // some queues are waiting for service
            ) {
                // SortedList keeps keys ordered, so First() takes the smallest Priority key
                // present.
                var queue = _queues.First();
                var work  = queue.Value.Dequeue();

                // Removing drained queues keeps _queues.Count equal to the number of priorities
                // with waiting work. The queue object stays in _idlequeues for reuse.
                if(queue.Value.Count == 0)
                    _queues.Remove(queue.Key);

                var thread = _idlethreads.Pop();
                thread.AssignWork(work);
            }
        }

        /// <summary>
        /// Both TryGetValue calls leave queue null on a miss, so with create false an inactive
        /// priority yields null. Because `&amp;` does not short-circuit, the first lookup always
        /// runs. Reusing the queue from _idlequeues keeps its TotalCount and MaximumCount across
        /// activations. The lock is re-entered safely when the caller is Schedule, since Monitor
        /// locks are reentrant.
        /// </summary>
        private WorkQueue GetQueue(Priority priority, bool create = false)
        {
            WorkQueue queue;

            lock(_syncroot) {
                if(!_queues.TryGetValue(priority, out queue) & create) {
                    if(!_idlequeues.TryGetValue(priority, out queue)) {
                        queue = new WorkQueue(priority);
                        _idlequeues.Add(priority, queue);
                    }
                    _queues.Add(priority, queue);
                }
            }

            return queue;
        }

        #region -  WorkQueue  -
        /// <summary>
        /// Internal utility class for individual queues.
        /// </summary>
        class WorkQueue
        {
            /// <summary>
            /// Incremented per dequeue, so it counts items handed to workers, not items enqueued.
            /// </summary>
            public long TotalCount;
            readonly Queue<WorkItem> _queue;

            public int Count => _queue.Count;

            private Queue<WorkItem> Queue => _queue;

            public Priority Priority { get; }

            public bool Overflow { get; private set; }

            /// <summary>
            /// High-water mark of the queue length, updated on each enqueue.
            /// </summary>
            public int MaximumCount { get; private set; }

            public WorkQueue(Priority priority)
            {
                _queue = new Queue<WorkItem>();
                Priority = priority;
            }

            public void Enqueue(WorkItem item)
            {
                _queue.Enqueue(item);
                MaximumCount = Math.Max(MaximumCount, _queue.Count);

                CheckOverflow();
            }

            public WorkItem Dequeue()
            {
                var item = _queue.Dequeue();

                CheckOverflow();

                this.TotalCount += 1;
                return item;
            }

            /// <summary>
            /// Logs only on transitions. The 33rd waiting item starts an overflow (32 &lt; 33), and
            /// dequeuing back to 32 items ends it.
            /// </summary>
            void CheckOverflow()
            {
                var overflow = (LimitOfQueuedItems < _queue.Count);
                if(overflow != Overflow) {
                    Overflow = overflow;
                    OnOverflowChanged();
                }
            }

            void OnOverflowChanged()
            {
                if(ShowOverflow) {
                    var severity = Overflow ? LogSeverity.warning : LogSeverity.debug;
                    Log.Create(severity)
                       .WithHeader($"M3704-08: scheduler queue [" +
                           $"{Priority.ToString()}] overflow " +
                           $"{(Overflow ? "started" : "ended")}.")
                       .Submit();
                }
            }
        }
        #endregion


        #region - WorkerThread -
        class WorkerThread
        {
            /// <summary>
            /// The thread starts at once and blocks on Signal until AssignWork sets it. Background
            /// threads do not keep the process alive.
            /// </summary>
            public WorkerThread(PriorityScheduler parent)
            {
                Parent = parent;

                Thread = new Thread(Run);
                Thread.IsBackground = true;
                Signal = new AutoResetEvent(initialState: false);

                Thread.Start();
            }

            public override string ToString()
                => GetType().Name + $"({Thread.ManagedThreadId})";

            /// <summary>
            /// Work is stored before the event is set, so the woken thread reads the new item. The
            /// AutoResetEvent releases one wait and then resets itself.
            /// </summary>
            public void AssignWork(WorkItem work)
            {
                Work = work;
                Signal.Set();
            }


            /// <summary>
            /// WaitOne without a timeout returns true, so the loop ends only through the break.
            /// Exceptions from an item are logged, so the thread survives and reports idle as
            /// usual.
            /// </summary>
            void Run()
            {
                while(Signal.WaitOne()) {
                    using(var io = new SchedulerWaitableContext()) {
                        try {
                            Work.DoWork();
                        }
                        catch(Exception e) {
                            Log.CreateError()
                                .WithHeader($"E2948-25: scheduler workitem " +
                                            $"[{Work?.ToString()}] error " +
                                            $"[{e.GetType().Name}]:")
                                .WithData(e)
                                .Submit();
                        }
                    }

                    if(!Parent.ReportIdle(this))
                        break;
                }
            }

            private PriorityScheduler Parent { get; }
            public System.Threading.Thread Thread { get; }
            private WorkItem Work { get; set; }
            private AutoResetEvent Signal { get; }
        }
        #endregion

        /// <summary>
        /// _queues holds only priorities with waiting items. _idlequeues holds every queue created,
        /// for reuse and statistics.
        /// </summary>
        readonly SortedList<Priority, WorkQueue> _queues;
        readonly SortedList<Priority, WorkQueue> _idlequeues;
        /// <summary>
        /// _threads counts live workers against the limit. _idlethreads holds workers parked
        /// between items.
        /// </summary>
        readonly HashSet<WorkerThread> _threads;
        readonly Stack<WorkerThread> _idlethreads;
        readonly Lazy<int> _limitofworkerthreads;
        readonly object _syncroot = new object();
    }
}
