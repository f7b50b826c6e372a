/*
 * Adds a Ready state and a way to block until the namespace reaches it. WaitReady queues a
 * WaitReadyEvent and waits on it. The handler completes the event at once when Ready, parks it
 * while Initial or Loading, and fails it otherwise. When the root synchronizer collection loads in
 * an opening state, the namespace switches to Ready and releases every parked waiter.
 */
using System;
using System.Collections.Concurrent;
using Common;

using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces.Implementation;


namespace DORLERIA.Namespaces.Implementation
    {
    public abstract class Namespace14Readiness
        : Namespace13Interchange
        {
        readonly WaitableEventQueue<WaitReadyEvent> _queue;

        public override bool IsReady => State is Ready;

        protected Namespace14Readiness()
            {
            _queue = new WaitableEventQueue<WaitReadyEvent>();

            AddHandler<WaitReadyEvent>(ProcessWaitReady);
            }

        public void WaitReady()
            {
            QueueEvent(
                new WaitReadyEvent()).WaitAndValidate();
            }

        protected override void OnRootSynchronizerCollectionLoaded()
            {
            ValidateEventProcessing(true);

            if (State is OpeningState)
                {
                SetState(new Ready());
                // The state is set before the waiters are released, so a released caller observes
                // Ready.
                _queue.Complete(null, null);
                }
            }

        private void ProcessWaitReady(WaitReadyEvent e)
            {
            if (State is Ready)
                {
                e.Complete(null);
                }
            else if (State is Initial | State is Loading)
                {
                _queue.Enqueue(e);
                }
            else
                {
                // Closed or failing states fail the wait instead of blocking forever.
                e.Complete(
                    new InvalidOperationException("E2808-06: CUBE namespace [" + this +
                    "] cannot wait ready in state [" + State + "]."));
                }
            }

        class WaitReadyEvent
            : WaitableEvent
            {
            public override string ToString()
                {
                return GetType().Name;
                }
            }
        }
    }
