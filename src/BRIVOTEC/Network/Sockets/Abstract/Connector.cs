/*
 * Runs one link between the local network adapter and a remote peer as an event-driven state
 * machine. Public calls (Start, Dispatch, Stop, Dispose) and adapter notifications become queued
 * events. Handlers registered per event type move the connector through Initial, Connecting,
 * Ready, the two Terminating states Closing and Failed, and Final. While Connecting, link-status
 * frames carry adapter data and routing rules, with RQ_OUT and RQ_IN tracking rules sent and
 * received. Setup concludes once outgoing rules are acknowledged and incoming rules are finished;
 * in Ready, messages stream over logical channels from ChannelMap with data acks flowing back.
 * Subclasses supply the transport through FrameSendWork and pass received frames to FrameReceive;
 * disposal waits until Final is reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network.Diagnostics;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Routing;

using Common;
using Common.Buffering;
using Common.Statistics;
using Common.Stateful;

namespace BRIVOTEC.Network.Sockets.Abstract
{
    /// <summary>
    /// Implements IChannelContext so that channels in its ChannelMap can report freed receive
    /// buffer space back to the connector, which turns it into a queued event.
    /// </summary>
    internal abstract class Connector : StatefulObject, IChannelContext, IConnector
    {
        public INetworkAdapter Adapter { get; }
        protected BufferPool BP => BufferPool.Instance;
        /// <summary>
        /// Gate checked by TryEnterFinal; an override returning false keeps the connector in
        /// Closing or Failed even after disposal.
        /// </summary>
        protected virtual bool CanEnterFinal => true;
        /// <summary>
        /// By default only outbound connectors restart: ProcessStart re-enters Connecting from a
        /// Terminating state only when this is true.
        /// </summary>
        protected virtual bool CanRestart => !IsInbound;
        protected ChannelMap Channels { get; }
        /// <summary>
        /// Seconds an outbound connector stays in Closing or Failed before ProcessTick queues a new
        /// StartEvent. For example, entering Failed at time T means ticks before T+5s do nothing
        /// and the first tick after T+5s restarts it.
        /// </summary>
        protected int ConnectRetryTimeout => 5;
        /// <summary>
        /// Null unless the current state is Failed, in which case it is the pruned exception
        /// carried by the ErrorEvent that caused the failure.
        /// </summary>
        public Exception Error => (this.State as Failed)?.Error;
        protected AdapterData LocalAdapterData { get; private set; }
        public abstract object LocalEP { get; }
        public virtual NetworkAddress LocalAddress => this.Adapter.LocalAddress;
        public virtual bool IsConnected => this.State is Ready;
        /// <summary>
        /// Inbound connectors count as closed as soon as they reach Closing or Failed, because they
        /// are never restarted; outbound connectors count as closed only at Final.
        /// </summary>
        public virtual bool IsClosed => (this.IsInbound && this.State is Terminating) || this.State is Final;
        public virtual bool IsFailed => this.State is Failed;
        /// <summary>
        /// Connecting derives from Installing, so this is true in Connecting and Ready;
        /// ProcessClose uses it to decide whether a close begins the Closing state.
        /// </summary>
        public virtual bool IsIOEnabled => this.State is Installing || this.State is Ready;
        public abstract bool IsInbound { get; }
        public AdapterData RemoteAdapterData { get; private set; }
        public abstract object RemoteEP { get; }
        public virtual NetworkAddress RemoteAddress => this.RemoteAdapterData?.AdapterAddress;
        /// <summary>
        /// Subscription is guarded by _notificationlock; OnStateChanged raises the event after
        /// every state change, with null event args.
        /// </summary>
        public event EventHandler StateChanged
        {
            add { lock (this._notificationlock) { this._statechanged += value; } }
            remove { lock (this._notificationlock) { this._statechanged -= value; } }
        }
        private object _notificationlock = new object();

        /// <summary>
        /// Throws on a null adapter. Takes a per-instance sequence number from a shared static seed
        /// through Interlocked, so concurrent constructions get distinct numbers. It then registers
        /// exactly one handler per event type and subscribes to the adapter's RoutingChange and
        /// Tick events, which OnEnterFinal removes.
        /// </summary>
        public Connector(INetworkAdapter adapter)
        {
            this._sequence = Interlocked.Increment(ref _sequenceseed);
            this.Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            this.Channels = new ChannelMap(this);
            this.Channels.DebugTag = adapter.LocalAddress.ToString();
            this.RQ_OUT = new RoutingReplicationQueue();
            this.RQ_IN = new RoutingReplicationQueue();
            this._sendqueue = new Queue<MessageSendEvent>();
            this._disposewaiters = new WaitableEventQueue<DisposeEvent>();
            this.AddHandler<StartEvent>(ProcessStart);
            this.AddHandler<SetupTriggerEvent>(ProcessSetupTrigger);
            this.AddHandler<SetupCompletedEvent>(ProcessSetupCompleted);
            this.AddHandler<AdapterDataEvent>(ProcessAdapterData);
            this.AddHandler<BindTriggerEvent>(ProcessBindTrigger);
            this.AddHandler<LinkStatusScheduleEvent>(ProcessLinkStatusSchedule);
            this.AddHandler<ChannelBufferAvailableEvent>(ProcessChannelBufferAvailable);
            this.AddHandler<RoutingChangeEvent>(ProcessRoutingChange);
            this.AddHandler<RoutingFlushToRemoteEvent>(ProcessRoutingFlushToRemote);
            this.AddHandler<RoutingNetworkDataEvent>(ProcessRoutingNetworkData);
            this.AddHandler<MessageSendEvent>(ProcessMessageSend);
            this.AddHandler<MessageReceiveEvent>(ProcessMessageReceive);
            this.AddHandler<DisposeEvent>(ProcessDispose);
            this.AddHandler<CloseEvent>(ProcessClose);
            this.AddHandler<ErrorEvent>(ProcessError);
            this.AddHandler<TickEvent>(ProcessTick);
            // These subscriptions are removed only in OnEnterFinal, so the adapter keeps calling
            // into this connector until it reaches Final.
            this.Adapter.RoutingChange += this.RoutingChangeNotification;
            this.Adapter.Tick += this.AdapterTickNotification;
        }

        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(ConnectorVerboseTraceFlag));
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(ConnectorEventsTraceFlag));
        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(ConnectorStateTraceFlag));
        /// <summary>
        /// Frames are traced either when the adapter requests it through its diagnostics interface
        /// or when the class trace flag is on.
        /// </summary>
        protected bool ShowFrames => (this.Adapter as INetworkAdapterDiagnostics)?.ShowConnectorFrames == true || ClassTrace.IsTraceEnabled(typeof(ConnectorFrameTraceFlag));
        protected bool ShowRouting => ClassTrace.IsTraceEnabled(typeof(ConnectorRoutingTraceFlag));
        protected virtual bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(ConnectorWarningTraceFlags));
        /// <summary>
        /// The appended sequence number tells connectors apart in log lines.
        /// </summary>
        public override string ToString() => base.ToString() + "(" + this._sequence + ")";
        protected void Warning(string message, params object[] data) => Log.CreateWarning().WithHeader(message).WithData(data).Submit();
        /// <summary>
        /// Tick events arrive on every adapter tick, so they are kept out of the event trace.
        /// </summary>
        protected override bool ShouldShowEvent(object e) => !(e is TickEvent);

        public void Start() => this.QueueEvent<StartEvent>(new StartEvent());
        /// <summary>
        /// Serialization happens on the caller's thread before queueing, so a serialization
        /// exception reaches the caller directly rather than the completion callback. The callback
        /// runs when the send event completes and receives that event's Error.
        /// </summary>
        public void Dispatch(Message message, Action<Exception> completion)
        {
            var relay = MessageSerialization.SerializeMessage(message);
            var e = new MessageSendEvent(relay);
            e.OnComplete += (object s, EventArgs a) => completion(e.Error);
            this.QueueEvent<MessageSendEvent>(e);
        }
        public void Stop() => this.QueueEvent<CloseEvent>(new CloseEvent());

        /// <summary>
        /// Subscribers are notified only after the base class has handled the change.
        /// </summary>
        protected override void OnStateChanged(StateBase sold, StateBase snew)
        {
            base.OnStateChanged(sold, snew);
            this._statechanged?.Invoke(this, null);
        }
        /// <summary>
        /// Each Terminating state, Failed as well as Closing, queues a CloseEvent through
        /// OnEnterTerminating. ProcessClose then sends Closing on to TryEnterFinal, while a close
        /// that arrives in Failed is ignored.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (snew is Connecting connecting)
            {
                // SetupTriggered makes sure only one SetupTriggerEvent is queued for a given
                // Connecting instance.
                if (!connecting.SetupTriggered)
                {
                    connecting.SetupTriggered = true;
                    this.QueueEvent<SetupTriggerEvent>(new SetupTriggerEvent());
                }
            }
            else if (snew is Ready)
            {
                this.OnEnterReady();
            }
            else if (snew is Failed)
            {
                this.OnEnterTerminating();
            }
            else if (snew is Terminating)
            {
                this.OnEnterTerminating();
            }
            else if (snew is Final)
            {
                this.OnEnterFinal();
            }
        }
        /// <summary>
        /// The attempt counter counts exits from Connecting where the current state is already
        /// Failed. OnEnterReady resets it, and ProcessError logs only while it is zero, so only the
        /// first failure of a streak of failed attempts is logged.
        /// </summary>
        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);
            if (sold is Connecting)
            {
                if (this.State is Failed)
                    this._attemptcounter += 1;
            }
            else if (sold is Ready)
            {
                this.OnExitReady();
            }
        }

        /// <summary>
        /// Clears the failure streak and records the connect time. It logs recovery once if an
        /// error had marked the connector unavailable. It then queues a RoutingChangeEvent to pull
        /// routes changed since setup and a BindTriggerEvent to bind this connector into the
        /// adapter for route insertion.
        /// </summary>
        private void OnEnterReady()
        {
            this._attemptcounter = 0;
            this._lastconnected = DateTime.UtcNow;
            this._lastclosed = default(DateTime);
            if (this._wasunavailable)
            {
                this._wasunavailable = false;
                Log.Success("[{0,-30}] M4055-24: connector " + this.RemoteEP?.ToString() + " recovered.", this);
            }
            this.Trace(this.Verbose, $"M5097-18: sent {this.RQ_OUT.TotalCount} and received {this.RQ_IN.TotalCount} routing rules during setup.");
            this.QueueEvent<RoutingChangeEvent>(new RoutingChangeEvent());
            this.QueueEvent<BindTriggerEvent>(new BindTriggerEvent());
        }
        private void OnExitReady()
        {
            this._lastclosed = DateTime.UtcNow;
        }
        /// <summary>
        /// Overrides can add teardown; the queued CloseEvent is what drives Closing towards Final.
        /// </summary>
        protected virtual void OnEnterTerminating()
        {
            this.QueueEvent<CloseEvent>(new CloseEvent());
        }
        /// <summary>
        /// Final requires all three conditions: a Terminating state, a prior DisposeEvent, and
        /// CanEnterFinal. It is retried from ProcessClose, ProcessDispose and ProcessError whenever
        /// one of them may have become true.
        /// </summary>
        protected virtual void TryEnterFinal()
        {
            if (this.State is Terminating && this._wasdisposed && this.CanEnterFinal)
            {
                this.SetState(new Final());
            }
        }
        /// <summary>
        /// Completes every queued dispose waiter, so that blocked Dispose calls return. It then
        /// calls base.Dispose directly, which bypasses this class's Dispose override and does not
        /// queue another DisposeEvent.
        /// </summary>
        protected virtual void OnEnterFinal()
        {
            this.Adapter.RoutingChange -= this.RoutingChangeNotification;
            this.Adapter.Tick -= this.AdapterTickNotification;
            this._disposewaiters.Complete(null, null);
            base.Dispose(true);
        }
        /// <summary>
        /// Prepares for a restart. Clearing LocalAdapterData makes the next link-status frame in
        /// Connecting carry adapter data again, and clearing _setuprtfin and both replication
        /// queues restarts the route exchange from nothing. An override returning false makes
        /// ProcessStart refuse the restart with a warning.
        /// </summary>
        protected virtual bool OnResetOutgoing()
        {
            this.LocalAdapterData = null;
            this._setuprtfin = false;
            this.RQ_OUT.Reset();
            this.RQ_IN.Reset();
            return true;
        }

        /// <summary>
        /// Initial goes to Connecting(false), and a restartable Terminating state goes to
        /// Connecting(true) after the reset. A start in any other state, for example Ready, is
        /// reported as unhandled.
        /// </summary>
        private void ProcessStart(StartEvent e)
        {
            if (this.State is Initial)
            {
                this.SetState(new Connecting(false));
            }
            else if (this.State is Terminating && this.CanRestart)
            {
                if (this.OnResetOutgoing())
                    this.SetState(new Connecting(true));
                else
                    this.Warning("W4055-13: connector [" + this + "] could not restart in state [" + this.State + "].");
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }
        /// <summary>
        /// Exceptions from OnInitialize are turned into an ErrorEvent, so a failed setup moves the
        /// connector to Failed instead of escaping the handler.
        /// </summary>
        private void ProcessSetupTrigger(SetupTriggerEvent e)
        {
            try
            {
                if (this.State is Connecting)
                {
                    this.OnInitialize();
                }
            }
            catch (Exception thrown)
            {
                this.QueueEvent<ErrorEvent>(new ErrorEvent(thrown));
            }
        }
        /// <summary>
        /// Ignored outside Connecting, so a second SetupCompletedEvent that finds the connector
        /// already Ready does nothing.
        /// </summary>
        private void ProcessSetupCompleted(SetupCompletedEvent e)
        {
            if (this.State is Connecting)
            {
                this.SetState(new Ready());
            }
        }
        /// <summary>
        /// Adapter data from the peer is accepted only during setup; at any other time it is
        /// reported as unhandled.
        /// </summary>
        private void ProcessAdapterData(AdapterDataEvent e)
        {
            try
            {
                if (this.State is Connecting)
                {
                    this.AdapterDataAccept(e);
                }
                else
                {
                    this.ReportUnhandledEvent(e);
                }
            }
            catch (Exception thrown)
            {
                this.QueueEvent<ErrorEvent>(new ErrorEvent(thrown));
            }
        }
        /// <summary>
        /// A bind failure becomes an ErrorEvent and fails the connector even though it is already
        /// Ready.
        /// </summary>
        private void ProcessBindTrigger(BindTriggerEvent e)
        {
            try
            {
                this.Adapter.Bind(this, BindAction.RouteInsert);
            }
            catch (Exception thrown)
            {
                this.QueueEvent<ErrorEvent>(new ErrorEvent(thrown));
            }
        }
        /// <summary>
        /// Resets the coalescing counter before sending, so a LinkStatusSchedule made during or
        /// after the send queues a fresh event. For example, three schedule calls before this runs
        /// raise the counter to 1, 2 and 3 but queue only one event, which sends one frame.
        /// </summary>
        private void ProcessLinkStatusSchedule(LinkStatusScheduleEvent e)
        {
            this._linkstatusrequestcounter = 0;
            this.LinkStatusSend(nameof(ProcessLinkStatusSchedule));
        }
        /// <summary>
        /// Local route changes are forwarded only in Ready; during setup LinkInitialize performs
        /// the initial read instead.
        /// </summary>
        private void ProcessRoutingChange(RoutingChangeEvent e)
        {
            if (this.State is Ready)
            {
                this.RoutingAdapterRead();
            }
        }
        private void ProcessRoutingFlushToRemote(RoutingFlushToRemoteEvent e)
        {
        }
        /// <summary>
        /// Pushes the received rules into the adapter. If the peer signalled More, it schedules a
        /// status frame, which also carries the routing ack. Otherwise, during Connecting, the
        /// incoming half of setup is done and conclusion is attempted.
        /// </summary>
        private void ProcessRoutingNetworkData(RoutingNetworkDataEvent e)
        {
            this.RoutingAdapterWrite();
            if (e.More)
            {
                this.LinkStatusSchedule(nameof(ProcessRoutingNetworkData));
            }
            else
            {
                if (this.State is Connecting)
                {
                    this._setuprtfin = true;
                    this.TryConcludeSetup();
                }
            }
        }
        /// <summary>
        /// Space freed in an incoming channel may allow an ack the channel is holding back to be
        /// sent now.
        /// </summary>
        private void ProcessChannelBufferAvailable(ChannelBufferAvailableEvent e)
        {
            if (e.Channel.IsAckPending)
            {
                this.MessageSendAck(e.Channel);
            }
        }

        /// <summary>
        /// Appends to the send queue and then flushes in order. An event left at the head because
        /// its channel had no buffer blocks the ones behind it until a later send event flushes
        /// again.
        /// </summary>
        private void ProcessMessageSend(MessageSendEvent e)
        {
            try
            {
                this._sendqueue.Enqueue(e);
                this.MessageSendQueueFlush();
            }
            catch (Exception thrown)
            {
                this.QueueEvent<ErrorEvent>(new ErrorEvent(thrown));
            }
        }
        /// <summary>
        /// Passes the connector along with the message so the adapter can tell which link it
        /// arrived on.
        /// </summary>
        private void ProcessMessageReceive(MessageReceiveEvent e)
        {
            this.Adapter.Dispatch(e.Message, this);
        }
        /// <summary>
        /// A connector already in Failed ignores further errors. Otherwise it logs only the first
        /// error of a streak, when warnings are shown, marks the connector unavailable so that the
        /// next Ready logs a recovery, and enters Failed.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            if (this.State is Failed)
            {
                // The connector has already failed.  Ignore this.
            }
            else
            {
                if (this._attemptcounter == 0)
                {
                    if (this.ShowWarnings)
                    {
                        Log
                            .Create(LogSeverity.error)
                            .WithHeader(
                            $"E3924-12: CUBE network connector {this.RemoteEP?.ToString()} [{this}] attempt {this._attemptcounter} error [{e.Error.GetType().Name}] in state [{this.State}]:" +
                            "")
                            .WithExceptionData(e.Error)
                            .Submit();
                    }
                }
                if (this._wasunavailable == false)
                {
                    this._wasunavailable = true;
                }
                new PerformanceEvent(new string[] { "CUBE.Network.Connector.Error" }).Dispose();
                this.SetState(new Failed(e.Error));
            }

            // Failed is a Terminating state, so a connector that was disposed before failing can
            // go straight on to Final here.
            if (this.State is Terminating)
            {
                this.TryEnterFinal();
            }
        }
        /// <summary>
        /// Only outbound connectors retry here; a restart is queued on every tick after the timeout
        /// until ProcessStart leaves the Terminating state.
        /// </summary>
        private void ProcessTick(TickEvent e)
        {
            if (this.State is Terminating terminating)
            {
                if (this.IsInbound == false)
                {
                    if (terminating.TimeEntered.AddSeconds(this.ConnectRetryTimeout) < DateTime.UtcNow)
                    {
                        this.QueueEvent<StartEvent>(new StartEvent());
                    }
                }
            }
        }
        /// <summary>
        /// Connecting or Ready begins Closing. The CloseEvent that OnEnterTerminating then queues
        /// arrives in Closing and tries to reach Final.
        /// </summary>
        private void ProcessClose(CloseEvent e)
        {
            if (this.IsIOEnabled)
            {
                this.SetState(new Closing());
            }
            else if (this.State is Closing)
            {
                this.TryEnterFinal();
            }
            else if (this.State is Failed)
            {
                // After failure, one must call OnResetOutgoing and Start() for an active
                // state.  For passive states there is an uncommon case where close might
                // occur after a failure.  Just eat it.
            }
            else if (this.State is Final)
            {
                // This might be the result of too many close events, just eat it.
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }
        /// <summary>
        /// When isprocessing is true, the event stays in _disposewaiters and OnEnterFinal completes
        /// it; otherwise it is completed at the end. In Connecting, disposal becomes a
        /// ConnectionClosedException error and the caller is released at once, while the connector
        /// later moves through Failed towards Final.
        /// </summary>
        private void ProcessDispose(DisposeEvent e)
        {
            Boolean isprocessing = false;

            try
            {
                if (this._wasdisposed == false)
                {
                    this.Trace(false, $"M4055-16: disposing in state [{this.State}] ...");

                    this._wasdisposed = true;
                    if (this.State is Initial)
                    {
                        this.SetState(new Final());
                    }
                    else if (this.State is Connecting)
                    {
                        this.QueueEvent<ErrorEvent>(new ErrorEvent(new ConnectionClosedException("E4055-15: connector disposed.")));
                    }
                    else if (this.State is Ready)
                    {
                        this._disposewaiters.Enqueue(e);
                        this.QueueEvent<CloseEvent>(new CloseEvent());
                        isprocessing = true;
                    }
                    else if (this.State is Terminating)
                    {
                        this._disposewaiters.Enqueue(e);
                        this.TryEnterFinal();
                        isprocessing = true;
                    }
                    else
                    {
                        this.ReportUnhandledEvent(e);
                    }
                }
                else
                {
                    // A repeated dispose before Final waits with the others; after Final it
                    // completes immediately.
                    if (this.State is Final)
                    {
                        // Dispose after final. Harmless.
                    }
                    else
                    {
                        this._disposewaiters.Enqueue(e);
                        isprocessing = true;
                    }
                }
            }
            catch (Exception thrown)
            {
                // Errors during disposal are only logged, and the event is still completed below
                // unless it was queued as a waiter.
                this.Warning("W4055-14: dispose error:\n" + thrown.ToSummaryString(), thrown);
            }

            if (isprocessing == false)
            {
                e.Complete(null);
            }
        }
        /// <summary>
        /// This default has no handshake, so setup completes immediately; an override replaces it.
        /// </summary>
        protected virtual void OnInitialize()
        {
            this.QueueEvent<SetupCompletedEvent>(new SetupCompletedEvent());
        }

        /// <summary>
        /// Queues a DisposeEvent and blocks until it completes, which happens at Final in most
        /// states. The flag is checked again because the event may already have been handled when
        /// QueueEvent returns. Waiting is skipped, with a warning, when the call is made from
        /// inside event processing.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (_wasdisposed == false)
            {
                var e = this.QueueEvent(new DisposeEvent());
                if (this._wasdisposed == false)
                {
                    if (this.IsProcessing)
                    {
                        this.Warning(true, "W5066-32: dispose should not occur in event processing.", Log.GetStackTrace());
                    }
                    else
                    {
                        e.Wait();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the local routes into RQ_OUT. Only the outbound side starts the status exchange;
        /// the inbound side answers the peer's frames.
        /// </summary>
        protected void LinkInitialize()
        {
            // Read any local routes for transmission to remote router.
            this.RoutingAdapterRead();

            if (this.IsInbound == false)
            {
                this.LinkStatusSchedule(nameof(LinkInitialize));
            }
        }
        /// <summary>
        /// Coalesces requests: only the call that raises the counter from 0 to 1 queues an event,
        /// and ProcessLinkStatusSchedule resets the counter to 0.
        /// </summary>
        protected void LinkStatusSchedule(string tag = null)
        {
            if (1 == Interlocked.Increment(ref this._linkstatusrequestcounter))
            {
                this.QueueEvent(new LinkStatusScheduleEvent());
            }
        }
        /// <summary>
        /// Builds one frame with no channel. During Connecting it carries local adapter data, which
        /// AdapterDataRead supplies only the first time. It also carries an ack for incoming rules
        /// and up to four outgoing rules.
        /// </summary>
        protected void LinkStatusSend(string tag = null)
        {
            var frame = new FrameHeader();

            if (this.State is Connecting)
            {
                frame = frame.WithControl(this.AdapterDataRead());
            }

            frame = this.RoutingAckToFrame(frame);
            frame = this.RoutingDataToFrame(frame);

            this.FrameSend(frame);
        }
        /// <summary>
        /// An SCN of 0 marks a link-level frame with no channel. An RCN of 0 means the peer is
        /// opening a new stream, so an incoming channel is allocated. Otherwise the existing
        /// channel is looked up, giving null with a warning when it is unknown.
        /// </summary>
        protected LogicalChannel ChannelAcquire(FrameHeader frame)
        {
            LogicalChannel channel;

            if (0 != frame.SCN)
            {
                if (0 == frame.RCN)
                {
                    channel = this.Channels.AllocateIncoming(frame.SCN);
                }
                else
                {
                    channel = this.Channels.Lookup(frame.RCN, frame.SCN);
                    if (channel == null)
                    {
                        this.Warning($"W3971-08: channel {frame.RCN} was not found.");
                    }
                }
            }
            else
            {
                channel = null;
            }

            return channel;
        }
        protected void FrameReceive(FrameHeader frame)
        {
            this.Trace(this.ShowFrames, "M4031-05: ====> frame [" + frame + "]" + (frame.ControlElements.Count == 0 ? null : " with [" + String.Join(", ", frame.ControlElements) + "]"));
            this.FrameReceiveWork(frame);
        }
        protected void FrameSend(FrameHeader frame)
        {
            this.Trace(this.ShowFrames, "M4031-04: <==== frame [" + frame + "]" + (frame.ControlElements.Count == 0 ? null : " with [" + String.Join(", ", frame.ControlElements) + "]"));
            this.FrameSendWork(frame);
        }
        /// <summary>
        /// Returns a frame's buffer to the shared pool at most once, because the reference is
        /// cleared after release.
        /// </summary>
        protected void FrameCleanup(FrameHeader frame)
        {
            if (frame.BufferToRelease != null)
            {
                BufferPool.Instance.Release(frame.BufferToRelease);
                frame.BufferToRelease = null;
            }
        }
        /// <summary>
        /// Implemented by the transport to write the frame to the wire.
        /// </summary>
        protected abstract void FrameSendWork(FrameHeader frame);
        /// <summary>
        /// Control elements are handled in their frame order before the data. For example, a start
        /// frame for a new stream allocates an incoming channel, begins the message from its
        /// RelayMessage, and then writes its data. A relay message on anything but an incoming
        /// channel, or a data ack on anything but an outgoing channel, is a protocol error.
        /// </summary>
        protected virtual void FrameReceiveWork(FrameHeader frame)
        {
            LogicalChannel channel = this.ChannelAcquire(frame);

            // Process the sequence of optional elements.

            foreach (object control in frame.ControlElements)
            {
                if (control is AdapterData adapterdata)
                {
                    this.AdapterDataReceive(adapterdata);
                }
                else if (control is RoutingData routingdata)
                {
                    this.RoutingDataReceive(routingdata);
                }
                else if (control is RoutingAck routingack)
                {
                    this.RoutingAckReceive(routingack);
                }
                else if (control is RelayMessage message)
                {
                    if (channel is IncomingLogicalChannel ic)
                    {
                        this.MessageReceiveBegin(ic, message);
                    }
                    else
                    {
                        throw new ProtocolErrorException($"E3971-10: relay-message requires incoming channel.");
                    }
                }
                else if (control is DataAck dataack)
                {
                    if (channel is OutgoingLogicalChannel oc)
                    {
                        this.MessageReceiveAck(oc, dataack, frame);
                    }
                    else
                    {
                        throw new ProtocolErrorException($"E3971-11: data-ack requires outgoing channel.");
                    }
                }
                else
                {
                    this.Warning($"W3966-02: link element [" + (control != null ? control.ToString() : null) + "] was not used.");
                }
            }

            // Process remaining header and data information.

            if (channel is IncomingLogicalChannel inc)
            {
                this.MessageReceiveData(inc, frame);
            }
            else if (channel is OutgoingLogicalChannel outg)
            {
                if ((frame.Flags & FrameFlags.Final) == FrameFlags.Final)
                {
                    this.MessageReceiveFinal(outg);
                }
            }
        }
        /// <summary>
        /// Sets Via to the peer's address and queues the message for dispatch while its data keeps
        /// arriving into the channel.
        /// </summary>
        private void MessageReceiveBegin(IncomingLogicalChannel channel, RelayMessage relay)
        {
            relay.Via = this.RemoteAddress;
            channel.MessageAdd(relay);
            this.QueueEvent<MessageReceiveEvent>(new MessageReceiveEvent(relay));
        }
        /// <summary>
        /// Writes the payload, marks the end on a Final frame, and then tries to acknowledge after
        /// every frame.
        /// </summary>
        private void MessageReceiveData(IncomingLogicalChannel channel, FrameHeader frame)
        {
            if ((frame.Flags & FrameFlags.Data) == FrameFlags.Data && 0 < frame.DataLength)
            {
                channel.WriteData(frame.Data, frame.DataOffset, frame.DataLength);
            }
            if ((frame.Flags & FrameFlags.Final) == FrameFlags.Final)
            {
                channel.WriteFinal();
            }
            this.MessageSendAck(channel);
        }
        /// <summary>
        /// When the channel is not final, a sender with data pending is requeued through its send
        /// context. If no data is pending and no data-available handler is registered yet, a
        /// handler is registered that requeues the sender when data appears.
        /// </summary>
        private void MessageReceiveAck(OutgoingLogicalChannel channel, DataAck ack, FrameHeader frame)
        {
            // Acknowledge.
            channel.ReadAck(ack);

            // Handle pending on final, before checking pending.
            if (false == channel.IsFinal)
            {
                if (channel.IsDataPending)
                {
                    this.QueueEvent(channel.SendContext);
                }
                else if (!channel.IsDataAvailableHandlerRegistered)
                {
                    channel.RegisterDataAvailableHandler((object sender, EventArgs args) => { this.QueueEvent(channel.SendContext); });
                }
            }
        }
        /// <summary>
        /// The peer's Final completes the sender's context and returns the channel to the map.
        /// </summary>
        private void MessageReceiveFinal(OutgoingLogicalChannel channel)
        {
            channel.SendContext.Complete(null);
            this.Channels.Release(channel);
        }

        /// <summary>
        /// Sends in arrival order and stops at the first event whose channel has no buffer, so
        /// messages are not reordered.
        /// </summary>
        private void MessageSendQueueFlush()
        {
            // Send message(s) available while more channel(s) and buffer available.
            while (0 < this._sendqueue.Count)
            {
                var pending = this._sendqueue.Peek();
                if (this.MessageSendData(pending))
                {
                    this._sendqueue.Dequeue();
                }
                else
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Allocates a channel on first use and sends the message itself in a Start frame. The
        /// method returns true whenever the channel had buffer space, even if no data was read.
        /// After a successful send, frame is set to null so that the finally block does not release
        /// a buffer now owned by FrameSendWork.
        /// </summary>
        private Boolean MessageSendData(MessageSendEvent e)
        {
            FrameHeader frame;
            Boolean wasallocated = false;

            frame = new FrameHeader();
            try
            {
                if (e.Channel == null)
                {
                    // Allocate an unused channel for this stream.
                    e.Channel = this.Channels.AllocateOutgoing(e);

                    // Start-of-stream conveys the message.
                    frame.Flags |= FrameFlags.Start;
                    frame.ControlElements.Add(e.Message);
                }
                if (0 < e.Channel.BufferAvailable)
                {
                    // Associate data with the channel.
                    frame.SCN = e.Channel.SCN;
                    frame.RCN = e.Channel.RCN;
                    if (e.Channel.ReadData(frame))
                    {
                        this.FrameSend(frame);
                        frame = null;
                    }
                    else
                    {
                        Trace(false, LogSeverity.network, $"W5068-11: message [" + e.Message + "] no data to channel!");
                    }

                    wasallocated = true;
                }
                else
                {
                    Trace(true, LogSeverity.warning, $"W5068-11: message [" + e.Message + "] channel buffer unavailable!");
                }
            }
            finally
            {
                if (frame != null)
                {
                    this.FrameCleanup(frame);
                }
            }
            return wasallocated;
        }
        /// <summary>
        /// Sends a frame when there is an ack, or when the channel is final and not yet closed. In
        /// the latter case the Final flag tells the sender the message was fully received; the
        /// channel is then closed and released, so a second Final is not sent.
        /// </summary>
        private void MessageSendAck(IncomingLogicalChannel channel)
        {
            DataAck ack;
            var flags = default(FrameFlags);

            // Indicate if message is complete.
            ack = channel.WriteAck();
            flags |= channel.IsFinal ? FrameFlags.Final : 0;

            // Anything to send?  Might be ack'ing what was sent, alone.
            if (ack != null || (channel.IsFinal && !channel.IsClosed))
            {
                // Send acknowledgement and/or data back to transmitter.
                var frame = new FrameHeader() { SCN = channel.SCN, RCN = channel.RCN, Flags = flags };
                frame = frame.WithControl(ack);
                this.FrameSend(frame);

                if (channel.IsFinal)
                {
                    channel.IsClosed = true;
                    this.Channels.Release(channel);
                }
            }
        }

        /// <summary>
        /// Returns the first local adapter binding only once per setup and null afterwards. First
        /// throws when the adapter reports no local bindings.
        /// </summary>
        private AdapterData AdapterDataRead()
        {
            AdapterData adapter;

            if (this.LocalAdapterData == null)
            {
                var list = this.Adapter.GetAdapterBindings(BindScope.Local).ToList();
                this.Trace(this.Verbose, $"M4056-31: found {list.Count} local adapter bindings:", ObjectDebugFormatter.ToDebugString(list));

                this.LocalAdapterData = list.First();
                adapter = this.LocalAdapterData;
            }
            else
            {
                adapter = null;
            }
            return adapter;
        }
        /// <summary>
        /// A peer reporting this adapter's own address, compared with ==, is a loopback and fails
        /// setup; otherwise the data is processed as a queued event.
        /// </summary>
        private void AdapterDataReceive(AdapterData adapterdata)
        {
            if (adapterdata.AdapterAddress == this.LocalAddress)
            {
                throw new ConnectorLoopbackException("E4030-01: loopback connection not possible.");
            }
            this.QueueEvent<AdapterDataEvent>(new AdapterDataEvent(adapterdata));
        }
        /// <summary>
        /// Storing the remote data gives the connector a RemoteAddress, which RoutingAdapterWrite
        /// requires before pushing rules.
        /// </summary>
        private void AdapterDataAccept(AdapterDataEvent e)
        {
            this.RemoteAdapterData = e.AD;
            this.LinkStatusSchedule(nameof(AdapterDataAccept));
        }

        /// <summary>
        /// Called by the channel; it only queues an event, so the work happens in the connector's
        /// event handling.
        /// </summary>
        void IChannelContext.OnBufferAvailable(IncomingLogicalChannel channel)
        {
            this.QueueEvent<ChannelBufferAvailableEvent>(new ChannelBufferAvailableEvent(channel));
        }
        private void RoutingChangeNotification(Object sender, EventArgs e)
        {
            this.QueueEvent(new RoutingChangeEvent());
        }
        /// <summary>
        /// Rule sets that are null or empty are ignored and queue no event.
        /// </summary>
        private void RoutingDataReceive(RoutingData routingdata)
        {
            var rules = routingdata.Rules;
            if (rules != null && rules.Length != 0)
            {
                this.RQ_IN.Write(routingdata);
                this.QueueEvent(new RoutingNetworkDataEvent(routingdata.More));
            }
        }
        /// <summary>
        /// Commits outgoing rules up to the acknowledged timestamp, which may finish the outgoing
        /// half of setup.
        /// </summary>
        private void RoutingAckReceive(RoutingAck routingack)
        {
            this.RQ_OUT.Commit(routingack.TimestampCommited);
            this.TryConcludeSetup();
        }
        /// <summary>
        /// Outgoing rules are complete when none are in transmission or pending, and incoming rules
        /// are complete once a batch without More has been handled. Until both hold, another status
        /// frame is scheduled.
        /// </summary>
        private void TryConcludeSetup()
        {
            if (this.State is Connecting)
            {
                Boolean writecomplete = !this.RQ_OUT.IsInTransmission && !this.RQ_OUT.IsDataPending;
                Boolean readcomplete = this._setuprtfin;
                if (writecomplete && readcomplete)
                {
                    this.QueueEvent<SetupCompletedEvent>(new SetupCompletedEvent());
                }
                else
                {
                    this.LinkStatusSchedule(nameof(TryConcludeSetup));
                }
            }
        }
        /// <summary>
        /// Acknowledges the incoming rules by their First timestamp and commits them locally as the
        /// ack is attached to the frame.
        /// </summary>
        private FrameHeader RoutingAckToFrame(FrameHeader frame)
        {
            if (this.RQ_IN.IsInTransmission)
            {
                var ack = new RoutingAck();
                ack.TimestampCommited = this.RQ_IN.First;
                frame = frame.WithControl(ack);
                this.RQ_IN.Commit(ack.TimestampCommited);
            }
            return frame;
        }
        /// <summary>
        /// Sends at most four rules per frame. For example, with ten pending, the first two frames
        /// carry four rules each with More true, and the third carries two with More false.
        /// </summary>
        private FrameHeader RoutingDataToFrame(FrameHeader frame)
        {
            if (this.RQ_OUT.IsDataPending)
            {
                var rd = new RoutingData();

                rd.Rules = this.RQ_OUT.Read(4) // Never more than 4, not optimum.
                    .ToArray();
                rd.More = this.RQ_OUT.IsDataPending;

                this.Trace(this.ShowRouting, $"M4032-01: RQ_OUT.Read {rd.Rules.Length} rules(s)");

                frame = frame.WithControl(rd);

                this.Trace(this.ShowRouting, $"M3987-03: <---- RDATA ({rd.Rules?.Length}):", ObjectDebugFormatter.ToDebugString(rd));
            }
            return frame;
        }
        /// <summary>
        /// Drains every received rule into the adapter under the peer's address, then schedules a
        /// status frame so the ack goes out.
        /// </summary>
        private void RoutingAdapterWrite()
        {
            if (this.RemoteAddress != null)
            {
                var routes = this.RQ_IN.Read(Int32.MaxValue).ToArray();

                var adapter = this.Adapter as INetworkAdapterRouting;
                if (adapter != null)
                {
                    this.Trace(routes.Length != 0 && this.ShowRouting, $"M4031-02: r---> write {routes.Length} rule(s) ...");
                    adapter.RoutingPush(this.RemoteAddress, routes);
                }

                this.LinkStatusSchedule(nameof(RoutingAdapterWrite));
            }
        }
        /// <summary>
        /// Pulls only changes newer than RQ_OUT.Last, so repeated change notifications do not
        /// resend rules already queued.
        /// </summary>
        private void RoutingAdapterRead()
        {
            var adapter = this.Adapter as INetworkAdapterRouting;
            if (adapter != null)
            {
                var changes = adapter.RoutingPull(this.RQ_OUT.Last).ToArray();

                if (0 < changes.Length)
                {
                    this.Trace(this.ShowRouting, $"M4031-02: <---r found {changes.Length} rule(s)" + (this.RQ_OUT.Last != default(DateTime) ? $" after {this.RQ_OUT.Last:o}" : "") + " ...");

                    this.RQ_OUT.Write(changes);

                    this.LinkStatusSchedule(nameof(RoutingAdapterRead));
                }
                else
                {
                    this.Trace(this.ShowRouting, $"M4032-06: <---r nothing.");
                }
            }
        }
        private void AdapterTickNotification(Object sender, EventArgs e)
        {
            this.QueueEvent(new TickEvent());
        }

        /// <summary>
        /// Base for the states in which I/O is enabled; IsIOEnabled tests it together with Ready.
        /// </summary>
        protected abstract class Installing : StateBase
        {
            protected Installing() { }
        }
        /// <summary>
        /// Records the UTC entry time that ProcessTick compares against ConnectRetryTimeout.
        /// </summary>
        protected abstract class Terminating : StateBase
        {
            public DateTime TimeEntered { get; }
            public Terminating()
            {
                this.TimeEntered = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// SetupTriggered is set by OnEnterState; WasFailedBefore tells a restart after Terminating
        /// apart from a first start.
        /// </summary>
        protected class Connecting : Installing
        {
            public Boolean SetupTriggered;
            public readonly Boolean WasFailedBefore;
            public Connecting(Boolean wasfailed)
            {
                this.WasFailedBefore = wasfailed;
            }
        }
        protected class Ready : StateBase
        {
            public Ready()
            {
            }
        }
        protected class Closing : Terminating
        {
            public Closing()
            {
            }
        }
        /// <summary>
        /// Carries the error that Connector.Error exposes.
        /// </summary>
        protected class Failed : Terminating
        {
            public Exception Error { get; }
            public Failed(Exception error)
            {
                this.Error = error;
            }
            /// <summary>
            /// Shows the error type name without its Exception suffix, for example
            /// Failed(ConnectionClosed).
            /// </summary>
            public override string ToString() => base.ToString() + "(" + this.Error?.GetType().Name?.TrimSuffix("Exception") + ")";
        }

        protected abstract class ChannelEvent : EventBase
        {
            public LogicalChannel Channel { get; }
            protected ChannelEvent(LogicalChannel channel)
            {
                this.Channel = channel;
            }
        }

        protected abstract class TransferEvent : StateBase
        {
            public readonly IAsyncResult AR;
            public TransferEvent(IAsyncResult ar)
            {
                this.AR = ar;
            }
        }

        private class StartEvent : EventBase
        {
            public StartEvent()
            {
            }
        }
        private class SetupTriggerEvent : EventBase
        {
            public SetupTriggerEvent()
            {
            }
        }
        private class SetupCompletedEvent : EventBase
        {
            public SetupCompletedEvent()
            {
            }
        }
        protected class AdapterDataEvent : EventBase
        {
            public AdapterData AD { get; }
            public AdapterDataEvent(AdapterData ad)
            {
                this.AD = ad;
            }
        }
        private class BindTriggerEvent : EventBase
        {
            public BindTriggerEvent()
            {
            }
        }
        private class LinkStatusScheduleEvent : EventBase
        {
            public LinkStatusScheduleEvent()
            {
            }
        }
        protected class RoutingChangeEvent : EventBase
        {
            public RoutingChangeEvent()
            {
            }
        }
        protected class RoutingFlushToRemoteEvent : EventBase
        {
            public RoutingFlushToRemoteEvent()
            {
            }
        }
        protected class RoutingNetworkDataEvent : EventBase
        {
            public readonly Boolean More;
            public RoutingNetworkDataEvent(Boolean more)
            {
                this.More = more;
            }
        }

        protected class ChannelBufferAvailableEvent : EventBase
        {
            public IncomingLogicalChannel Channel { get; }
            public ChannelBufferAvailableEvent(IncomingLogicalChannel channel)
            {
                this.Channel = channel;
            }
        }
        /// <summary>
        /// Waitable so that Dispatch's completion runs when the send event completes; Channel stays
        /// null until the first MessageSendData allocates one.
        /// </summary>
        protected class MessageSendEvent : WaitableEventBase, IMessageSendContext
        {
            public RelayMessage Message { get; }
            public OutgoingLogicalChannel Channel { get; set; }
            public MessageSendEvent(RelayMessage message)
            {
                this.Message = message;
            }
        }
        protected class MessageReceiveEvent : EventBase
        {
            public RelayMessage Message { get; }
            public MessageReceiveEvent(RelayMessage relay)
            {
                this.Message = relay;
            }
        }
        protected class MessageAckEvent : EventBase
        {
            public LogicalChannel Channel { get; }
            public MessageAckEvent(LogicalChannel channel)
            {
                this.Channel = channel;
            }
        }

        protected class TickEvent : EventBase
        {
            public TickEvent()
            {
            }
        }
        protected class CloseEvent : EventBase
        {
            public CloseEvent()
            {
            }
        }
        /// <summary>
        /// Stores only the significant part of the exception, as produced by PruneToSignificant.
        /// </summary>
        protected class ErrorEvent : EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error)
            {
                this.Error = error.PruneToSignificant();
            }
        }
        /// <summary>
        /// Waitable so that Dispose can block on it until the connector reaches Final.
        /// </summary>
        protected class DisposeEvent : WaitableEventBase
        {
            public DisposeEvent()
            {
            }
        }

        /// <summary>
        /// Outgoing replication queue: local routes written here, read in batches of four into
        /// frames, and committed when the peer acks.
        /// </summary>
        private readonly RoutingReplicationQueue RQ_OUT;
        /// <summary>
        /// Incoming replication queue: the peer's rules are written here, acknowledged in status
        /// frames, and drained into the adapter.
        /// </summary>
        private readonly RoutingReplicationQueue RQ_IN;
        /// <summary>
        /// Messages waiting for a channel with buffer space, kept in arrival order.
        /// </summary>
        private readonly Queue<MessageSendEvent> _sendqueue;
        /// <summary>
        /// Dispose events held until OnEnterFinal completes them.
        /// </summary>
        private readonly WaitableEventQueue<DisposeEvent> _disposewaiters;
        private EventHandler _statechanged;
        private DateTime _lastconnected;
        private DateTime _lastclosed;
        /// <summary>
        /// Set by an error and cleared by the next Ready, which then logs the recovery.
        /// </summary>
        private Boolean _wasunavailable;
        /// <summary>
        /// Count of Connecting exits that ended in Failed since the last Ready.
        /// </summary>
        private Int32 _attemptcounter;
        /// <summary>
        /// True once the peer's final routing batch has arrived during setup.
        /// </summary>
        private Boolean _setuprtfin;
        /// <summary>
        /// Set by the first DisposeEvent; required by TryEnterFinal.
        /// </summary>
        private Boolean _wasdisposed;
        private static Int32 _sequenceseed;
        protected readonly Int32 _sequence;
        /// <summary>
        /// Coalescing counter for link-status requests, changed with Interlocked in
        /// LinkStatusSchedule.
        /// </summary>
        private Int32 _linkstatusrequestcounter;
    }
}
