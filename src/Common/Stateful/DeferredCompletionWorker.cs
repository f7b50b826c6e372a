/*
 * Runs queued actions one at a time, in FIFO order, on a single background thread owned by a
 * lazily created process-wide instance. QueueWork enqueues under a lock on the queue and sets
 * _signal. Run then wakes and resets the signal, and WorkOnQueue drains the queue, holding the
 * lock only to dequeue so actions run outside it. An exception from an action is logged as a
 * warning, and the next item still runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Common.Stateful
{
    public class DeferredCompletionWorker
    {
        public static DeferredCompletionWorker Instance => _instance.Value;

        private DeferredCompletionWorker()
        {
            _queue  = new Queue<WorkItem>();
            _thread = new Thread(Run);
            _signal = new ManualResetEvent(false);
            _stop   = new ManualResetEvent(false);

            // A background thread does not keep the process alive.
            _thread.IsBackground = true;
            _thread.Start();
        }

        [Conditional("VERBOSE")]
        protected void Trace(string message)
            => Log.CreateDebug().WithHeader("[{0,-30}] {1}", GetType().Name, message)
                                .Submit();

        public void QueueWork(Action action)
        {
            lock (_queue)
            {
                _queue.Enqueue(new WorkItem(action));
                _signal.Set();
            }
        }

        void Run()
        {
            bool loop = true;

            try
            {
                WaitHandle[] waitables = new WaitHandle[] { _stop, _signal };

                while (loop)
                {
                    // When both handles are set, WaitAny returns the lower index, so _stop wins
                    // over pending work.
                    switch (WaitHandle.WaitAny(waitables))
                    {
                    case (0): loop = false;   break;
                    // The reset comes before draining: an item queued during the drain sets the
                    // signal again, so it is taken in this drain or on the next wake and never
                    // missed.
                    case (1): _signal.Reset(); WorkOnQueue(); break;
                    }
                }
            }
            finally
            {
                Log.Debug("M4055-18: deferred completion worker terminates.");
            }
        }

        void WorkOnQueue()
        {
            for (; ; )
            {
                WorkItem workitem = null;

                lock (_queue)
                {
                    if (0 < _queue.Count)
                        workitem = _queue.Dequeue();

                    else return;
                }

                WorkOnItem(workitem);
            }
        }

        void WorkOnItem(WorkItem workitem)
        {
            try
            {
                workitem.Action();
            }
            catch (Exception exception)
            {
                Log.CreateWarning().WithHeader("W4054-01: deferred completion workitem error:\n"
                               +   exception.ToSummaryString())
                   .WithExceptionData(exception)
                   .Submit();
            }
        }

        static Lazy<DeferredCompletionWorker> _instance = new Lazy<DeferredCompletionWorker>(() => new DeferredCompletionWorker());

        Thread _thread;
        ManualResetEvent _signal;
        ManualResetEvent _stop;
        Queue<WorkItem> _queue;

        class WorkItem
        {
            public readonly Action Action;

            public WorkItem(Action action)
            {
                Action = action;
            }
        }
    }
}
