/*
 * State machine that keeps a service name published through its node. Start queues a publish, each
 * entry into Published arms a timer that republishes after RefreshInterval, and routing changes
 * schedule a publish after a short delay. Publishing and revoking both call ServicePublishAsync,
 * with false or true as second argument, and report back through PublishCompleteEvent. The handler
 * resolves that event by the current state and the _wasdisposed and _revokerequested flags.
 * Dispose queues a waitable DisposeEvent and waits on it until it is completed, either at once or,
 * when it was queued as a waiter, on reaching Final, where routing notifications are detached and
 * base disposal runs.
 */
using System;
using System.Threading.Tasks;
using BRIVOTEC.Components.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Diagnostics;
using Common;
using Common.Stateful;

namespace BRIVOTEC.Components
{
    public class ServicePublisher: StatefulObject
    {
        public UserNetworkNode Node { get; }
        public double RefreshInterval => 50;

        /// <summary>
        /// Keeps a burst of routing changes to one scheduled publish; cleared when that
        /// PublishEvent is handled, whatever the state.
        /// </summary>
        private bool _rtcsheduled;
        private readonly WaitableEventQueue<WaitableEvent> _disposewaiters;
        private int _id = ObjectNumberFactory.GetNextID();
        /// <summary>
        /// Set by Dispose itself before the DisposeEvent is queued, and read when a publish or
        /// revoke completes to steer toward Revoking and Final.
        /// </summary>
        private bool _wasdisposed;
        /// <summary>
        /// Remembers a Stop received while Publishing; cleared when the following revoke completes.
        /// </summary>
        private bool _revokerequested;

        public ServicePublisher(UserNetworkNode node, string servicename)
        {
            Node = node ?? throw new ArgumentNullException("node");
            ServiceName = servicename ?? throw new ArgumentNullException("servicename");

            _disposewaiters = new WaitableEventQueue<WaitableEvent>();
            Node.Adapter.RoutingChange += OnAdapterRoutingChange;
            AddHandler<RoutingChangeEvent>(ProcessRoutingChange);
            AddHandler<PublishEvent>(ProcessPublish);
            AddHandler<PublishCompleteEvent>(ProcessPublishComplete);
            AddHandler<DisposeEvent>(ProcessDispose);
            AddHandler<RevokeEvent>(ProcessRevoke);
        }

        public override string ToString() => base.ToString() + $"({_id})";


        public string ServiceName { get; }

        private TimerScheduler Scheduler => TimerScheduler.Instance;

        // ---------------------------------------------------------------------
        //
        // Services

        public void Start()
        {
            QueueEvent(new PublishEvent());
        }

        public void Stop()
        {
            QueueEvent(new RevokeEvent());
        }
        

        protected override bool ShowEvents
            => ClassTrace.IsTraceEnabled(typeof(BRIVOTEC.Diagnostics.ServicePublisherEventsTraceFlag));

        protected bool Verbose
            => ClassTrace.IsTraceEnabled(typeof(BRIVOTEC.Diagnostics.ServicePublisherVerboseTraceFlag));

        protected override void Dispose(bool disposing)
        {
            if(!_wasdisposed)
            {
                _wasdisposed = true;
                // Blocks the calling thread until the DisposeEvent is completed; base.Dispose is
                // called not here but from OnEnterState on reaching Final. A repeated Dispose
                // returns at once.
                QueueEvent(new DisposeEvent()).Wait();
            }
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if(State is Published)
            {
                // Each stay in Published sets one timeout that queues a PublishEvent, restarting
                // the publish cycle; OnExitState cancels it when Published is left.
                Scheduler.SetTimeout(this, RefreshInterval, () => QueueEvent(new PublishEvent()));
            }
            else if(State is Revoking)
            {
                // The revoke call starts on a separate task; its result comes back as a
                // PublishCompleteEvent handled under Revoking.
                Task.Factory.StartNew(RevokeWork);
            }
            else if(State is Common.Stateful.StatefulObject.Final)
            {
                Node.Adapter.RoutingChange -= OnAdapterRoutingChange;
                _disposewaiters.Complete(null, null);
                base.Dispose(true);
            }
        }

        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);

            if(sold is Published)
            {
                Scheduler.CancelTimeout(this);
            }
        }

        /// <summary>
        /// Routing changes are accepted in every state but only queue a PublishEvent after RDELAY;
        /// if that arrives while Publishing or Revoking, ProcessPublish reports it unhandled.
        /// </summary>
        private void ProcessRoutingChange(RoutingChangeEvent e)
        {
            if(!_rtcsheduled)
            {
                _rtcsheduled = true;
                const double RDELAY = 1;
                TimerScheduler.Instance.SetTimeout(this, RDELAY, () => QueueEvent(new PublishEvent()));
            }
        }

        private void ProcessPublish(PublishEvent e)
        {
            _rtcsheduled = false;

            // Example: Start from Initial gives Publishing, its completion gives Published, and
            // the refresh timer's PublishEvent returns to Publishing.
            if(State is Initial || State is Published)
            {
                SetState(new Publishing());
                Trace(Verbose, $"M5098-03: publish {ServiceName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} ...");
                // ContinueWith queues the completion whether the call succeeded or faulted;
                // Exception is null on success.
                Node.ServicePublishAsync(ServiceName, false)
                    .ContinueWith(t => QueueEvent(new PublishCompleteEvent(t.Exception)));
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessPublishComplete(PublishCompleteEvent e)
        {
            if(State is Publishing)
            {
                // If dispose or a revoke arrived during publishing, the publication just made is
                // withdrawn immediately instead of entering Published.
                if(!_wasdisposed && !_revokerequested)
                {
                    SetState(new Published());
                }
                else
                {
                    SetState(new Revoking());
                }
            }
            else if(State is Revoking)
            {
                // A finished revoke returns to Initial, from which Start can publish again, unless
                // Dispose was called, which ends in Final.
                _revokerequested = false;
                if(!_wasdisposed)
                {
                    SetState(new Initial());
                }
                else
                {
                    SetState(new Final());
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessDispose(DisposeEvent e)
        {
            bool waiting = false;

            // From Initial nothing is published, so Final is entered directly. From Published a
            // revoke starts. From Revoking or Publishing, the completion path already leads to
            // Final because _wasdisposed is set, so the event only joins the waiters.
            if(State is Initial)
            {
                SetState(new Final());
            }
            else if(State is Published)
            {
                SetState(new Revoking());
                waiting = _disposewaiters.Enqueue(e);
            }
            else if(State is Revoking)
            {
                waiting = _disposewaiters.Enqueue(e);
            }
            else if(State is Publishing)
            {
                waiting = _disposewaiters.Enqueue(e);
            }
            else
            {
                ReportUnhandledEvent(e);
            }

            // An event not queued as a waiter, including one in an unhandled state, is completed
            // here so Dispose stops waiting.
            if(!waiting)
            {
                e.Complete(null);
            }
        }

        private void ProcessRevoke(RevokeEvent e)
        {
            // A Stop during Publishing cannot interrupt the call, so it is deferred to
            // ProcessPublishComplete, which then enters Revoking.
            if(State is Published)
            {
                SetState(new Revoking());
            }
            else if(State is Publishing)
            {
                _revokerequested = true;
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void OnAdapterRoutingChange(object sender, EventArgs e)
        {
            QueueEvent(new RoutingChangeEvent());
        }

        private void RevokeWork()
        {
            Node.ServicePublishAsync(ServiceName, true)
                .ContinueWith(t => QueueEvent(new PublishCompleteEvent(t.Exception)));
        }

        private class Publishing : StateBase
        {
        }

        private class Published : StateBase
        {
        }

        private class Revoking : StateBase
        {
        }

        private class RoutingChangeEvent : EventBase
        {
        }

        private class PublishEvent : EventBase
        {
        }

        private class PublishCompleteEvent : EventBase
        {
            public PublishCompleteEvent(Exception error)
            {
                Error = error;
            }

            public Exception Error;
        }

        private class RevokeEvent : EventBase
        {
        }

        private class DisposeEvent : WaitableEventTaskBase<int>
        {
        }
    }
}
