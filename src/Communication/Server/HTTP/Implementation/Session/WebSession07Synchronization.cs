/*
 * Runs queued synchronization actions one at a time, each on its own task. The first request
 * starts at once; later ones wait in the queue until the running task's continuation completes its
 * event with any task exception and queues a TriggerNextEvent, which clears the current slot and
 * starts the next. For example, with A running and B queued, B starts only after A's
 * TriggerNextEvent is processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Communication.Interfaces;

namespace Communication.Server.HTTP.Implementation.Session
{
    public abstract class WebSession07Synchronization : WebSession06Items
    {
        private readonly Queue<SynchronizeEvent> _synqueue;
        private SynchronizeEvent _current;

        public WebSession07Synchronization(IWebSessionManager manager)
            : base(manager)
        {
            _synqueue = new Queue<SynchronizeEvent>();
            AddHandler<TriggerNextEvent>(e => TryTriggerNext(true));
        }

        protected override void ProcessSynchronize(SynchronizeEvent e)
        {
            _synqueue.Enqueue(e);
            // Passing false leaves a running action in place.
            TryTriggerNext(false);
        }

        private void TryTriggerNext(bool clear)
        {
            // Handle Asynchronous processing upon user request.
            if (clear)
                _current = null;

            if (_current == null && _synqueue.Any())
            {
                var e = _synqueue.Dequeue();
                _current = e;

            var task = new Task(e.Action);
            task.ContinueWith(t =>
            {
                    e.Complete(t.Exception);
                    QueueEvent(new TriggerNextEvent());
            });
            task.Start();
            }
        }

        private class TriggerNextEvent : SessionEvent
        {
            public TriggerNextEvent()
            {
            }
        }
    }
}
