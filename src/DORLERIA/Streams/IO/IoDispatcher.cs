/*
 * Schedules I/O dispatcher tasks through queued Start and Complete events, handled by the
 * stateful-object machinery. A task that is not I/O begins at once inside the start handler. I/O
 * tasks wait in a FIFO queue, and at most MaximumNumberOfParallelTasks of them run on the thread
 * pool at a time. When a running I/O task completes, the queue is flushed again, so the next
 * waiting task starts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Streams.Abstract;
using Common.Stateful;

namespace DORLERIA.Streams.IO
{
    internal class IoDispatcher : StatefulObject, IIoDispatcher
    {
        public IoDispatcher() : base()
        {
            // _pendingtasks holds every started task that has not completed yet. _running holds
            // only the I/O tasks that are currently executing.
            _pendingtasks = new HashSet<IIoDispatcherTask>();
            _running = new HashSet<IIoDispatcherTask>();
            _queue = new Queue<IIoDispatcherTask>();
            AddHandler<StartEvent>(ProcessStart);
            AddHandler<CompleteEvent>(ProcessComplete);
        }

        protected void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "M4302-04: dispatcher check error.");
            }
        }

        public void Start(IIoDispatcherTask iotask)
        {
            // A task can be dispatched only once, and a second Start throws.
            Check(!iotask.WasDispatched);
            iotask.WasDispatched = true;
            QueueEvent(new StartEvent(iotask));
        }

        public void Complete(IIoDispatcherTask iotask)
        {
            QueueEvent(new CompleteEvent(iotask));
        }

        private void ProcessStart(StartEvent e)
        {
            var queued = false;
            Exception error = null;
            var task = e.Task;
            try
            {
                // A task already pending is not started again. It falls through to SetComplete
                // below.
                if (_pendingtasks.Add(task))
                {
                    if (task.IsIO)
                    {
                        queued = QueueWrite(task);
                    }
                    else
                    {
                        // A task that is not I/O begins synchronously inside the event handler and
                        // does not count against the parallel limit.
                        task.Begin();
                        queued = true;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // Whenever the task was not queued or begun, it is completed here: with the caught
            // error if Begin or queueing threw, and with null for a duplicate.
            if (!queued)
            {
                // --- O(4). dispatched task couldn't start
                task.SetComplete(error);
            }
        }

        private void ProcessComplete(CompleteEvent e)
        {
            var task = e.Task;
            _pendingtasks.Remove(task);
            // Only I/O tasks are ever added to _running, so only their completion frees a slot and
            // starts the next queued task.
            if (_running.Remove(task))
            {
                if (task.IsIO)
                {
                    QueueFlush();
                }
                else
                {
                    Warning(true, "M4496-13: non I/O task was removed.");
                }
            }
        }

        private bool QueueWrite(IIoDispatcherTask task)
        {
            // Must run inside event processing, which also guards the queue and the sets.
            Check(IsProcessing);
            Trace(ShowQueue, $"M4496-11: +++++ QUEUE [{task}] ...");
            _queue.Enqueue(task);
            QueueFlush();
            return true;
        }

        private void QueueFlush()
        {
            Check(IsProcessing);
            // With the limit at 1, each completion starts exactly one waiting task, so I/O tasks
            // run one after another in FIFO order.
            while (_running.Count < MaximumNumberOfParallelTasks && 0 < _queue.Count)
            {
                var task = _queue.Dequeue();
                _running.Add(task);
                Trace(ShowQueue, $"M4496-11: ----- QUEUE [{task}] ...");
                // Begin runs on the thread pool, so a slow task does not block event processing.
                Task.Factory.StartNew(task.Begin);
            }
        }

        protected bool ShowQueue
        {
            get { return false; }
        }

        private readonly HashSet<IIoDispatcherTask> _pendingtasks;
        private readonly HashSet<IIoDispatcherTask> _running;
        private readonly Queue<IIoDispatcherTask> _queue;

        private const int MaximumNumberOfParallelTasks = 1;

        private class StartEvent : StatefulObject.EventBase
        {
            public IIoDispatcherTask Task { get; }

            public StartEvent(IIoDispatcherTask task) : base()
            {
                Task = task;
            }

            public override string ToString()
            {
                return base.ToString() + "(" + Task?.ToString() + ")";
            }
        }

        private class CompleteEvent : StatefulObject.EventBase
        {
            public IIoDispatcherTask Task { get; }

            public CompleteEvent(IIoDispatcherTask task) : base()
            {
                Task = task;
            }
        }
    }
}
