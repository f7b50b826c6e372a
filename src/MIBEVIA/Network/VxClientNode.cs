/*
 * Keeps a client's binding to the scheme services current through an event-driven state machine.
 * Callers and background workers queue events, and handlers switch on the current state to move
 * the node from Initial through Lookup and Connecting to Ready or Failed. Entering Ready or Failed
 * sets a timer, at 60 or 20, whose event starts a refresh in Refreshing or Polling. A refresh
 * reruns the endpoint fetch, the service lookup and the readiness wait. Status inquiries made
 * during Lookup are held until Ready or Failed is entered, and Transact serializes requests, sends
 * them and types the replies.
 */
using MIBEVIA.Data.Network;
using MIBEVIA.Diagnostics;
using MIBEVIA.Messages;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Network.Client;
using MIBEVIA.Serialization;
using Serialization.OBTANOR;
using BRIVOTEC.Components;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Components.Data;
using Common;
using Common.Stateful;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MIBEVIA.Network
{
    public class VxClientNode : AuthenticatedClient
    {
        #region nested-classes
        protected class Lookup : StateBase { }
        protected class Connecting : StateBase { }
        protected class Ready : StateBase { }
        /// <summary>
        /// Refreshing derives from Ready, so IsReady stays true and every case Ready pattern also
        /// matches it; switches that must tell them apart list Refreshing first.
        /// </summary>
        protected class Refreshing : Ready { }
        protected class Failed : StateBase 
        {
            public Exception Error { get; }

            public Failed( Exception error )
            {
                this.Error = error;
            }
        }
        /// <summary>
        /// Polling derives from Failed, so Error still reports the failure and case Failed patterns
        /// also match it; Previous is the Failed state restored if polling finds the services still
        /// unavailable.
        /// </summary>
        protected class Polling : Failed
        {
            public Failed Previous { get; }

            public Polling(Failed previous) 
                : base(previous.Error)
            {
                this.Previous = previous;
            }
        }

        #region event-classes
        /// <summary>
        /// Its task completes through ProcessStatusInquiry, or, when it arrives during Lookup,
        /// through the waiter queue once Ready or Failed is entered.
        /// </summary>
        private class StatusInquiryEvent : WaitableEventTaskBase<ClientBindingStatus> { }
        private class AdapterRoutingChangeEvent : EventBase {} 
        private class LookupCompleteEvent : EventBase
        {
            public ServiceLookupResult Found { get; }

            public LookupCompleteEvent(ServiceLookupResult found)
            {
                this.Found = found;
            }
        }
        private class BindingStatusEvent : EventBase
        {
            public ClientBindingStatus BS { get; }
            public BindingStatusEvent(ClientBindingStatus bs)
            {
                this.BS = bs;
            }
        }
        private class TimerEvent : EventBase { }
        private class ErrorEvent : EventBase 
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error)
            {
                this.Error = error;
            }
        }
        #endregion
        #endregion

        #region private-fields
        /// <summary>
        /// Last binding status from a BindingStatusEvent; it stays null until Connecting, Polling
        /// or Refreshing receives one.
        /// </summary>
        private ClientBindingStatus _status;
        /// <summary>
        /// Parks status inquiries made during Lookup; OnEnterState completes them normally on Ready
        /// and with the error on Failed.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _readywaiters;
        #endregion

        #region public-properties
        /// <summary>
        /// Non-null only in Failed or Polling, because Polling inherits the error of the state it
        /// came from.
        /// </summary>
        public Exception Error => (this.State as Failed)?.Error;
        public bool IsReady => (this.State is Ready);
        #endregion

        #region internal-properties
        private TimerScheduler Scheduler => TimerScheduler.Instance;
        public ISchemeManager Scheme { get; }
        private double RefreshInterval => 60.0;
        private double PollingInterval => 20.0;
        public string SchemeURI => this.Scheme.SchemeURI;
        private MessageSerializer Serializer { get; }
        private ClientServiceManager Services { get; }
        #endregion

        #region public-events
        public event EventHandler StateChanged;
        #endregion

        #region ctor/dtor
        public VxClientNode(ISchemeManager scheme, INetworkAdapter adapter, NetworkAddress address = null)
            : base(adapter, address)
        {
            // A null scheme is rejected at once, because the manifest, endpoints and SchemeURI all
            // come from it.
            this.Scheme = scheme ?? throw new ArgumentNullException(nameof(scheme));
            this._readywaiters = new WaitableEventQueue<WaitableEvent>();
            this.Services = new ClientServiceManager(this);
            this.Serializer = new MessageSerializer();

            // add event handlers .............
            base.AddHandler<StatusInquiryEvent>(this.ProcessStatusInquiry);
            // Each event type maps to exactly one handler; background work reaches the state
            // machine only by queuing these events.
            base.AddHandler<LookupCompleteEvent>(this.ProcessLookupComplete);
            base.AddHandler<BindingStatusEvent>(this.ProcessBindingStatus);
            base.AddHandler<AdapterRoutingChangeEvent>(this.ProcessAdapterRoutingChange);
            base.AddHandler<TimerEvent>(this.ProcessTimer);
            base.AddHandler<ErrorEvent>(this.ProcessError);

            // hook into adapter...
            base.Adapter.RoutingChange += new EventHandler(this.OnAdapterRoutingChange);
        }
        #endregion

        #region protected-properties
        protected bool Verbose => false;
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(VxClientNodeEventsTraceFlag));
        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(VxClientNodeStateTraceFlag));
        public override bool ShowIO => base.ShowIO || ClassTrace.IsTraceEnabled(typeof(VxClientNodeIOTraceFlag));
        #endregion

        #region dotnet-methods
        protected override void Dispose(bool disposing)
        {
            // Services are released before the base node, because they send through this node.
            this.Services?.Dispose();
            base.Dispose(disposing);
        }
        #endregion

        #region overriden-methods
        public override Task Connect()
        {
            // Connecting is the first status inquiry: from Initial it starts the lookup and waits
            // until Ready or Failed answers it.
            return this.GetBindingStatus();
        }
        #endregion

        #region public-methods
        public Task<ClientBindingStatus> GetBindingStatus()
        {
            // The inquiry is answered on the event queue, not on the caller's thread, and the
            // returned task carries that answer.
            var e = new StatusInquiryEvent();
            this.QueueEvent(e);
            return e.Task;
        }

        public ISchemeService GetSchemeService() => this.Services;

        public async Task<R> Transact<Q, R>(Q request, NetworkAddress serviceaddress = null)
            where Q : ServiceRequest
            where R : ServiceResponse
        {
            Stream output = null;
            var input = new MemoryStream();
            try
            {
                this.Serializer.SerializeToStream(input, request);
                // Rewinds the stream after writing so TransactStream reads the request from its
                // start.
                input.Position = 0;

                output = await this.TransactStream(input, serviceaddress);
                var sr = this.Serializer.DeserializeFromStream<ServiceResponse>(output);

                // A reply of type R is returned; an ErrorIndication becomes an
                // ApplicationException carrying its message; any other type, such as a
                // MintResponse when R is JoinResponse, raises NotSupportedException.
                switch(sr)
                {
                    case R expectedresponse:
                        return expectedresponse;
                    case ErrorIndication error:
                        throw new ApplicationException("E5061-30: transaction with " + serviceaddress + " failed with error indication:").ParseSummaryErrorMessage(error.ErrorMessage);
                    default:
                        throw new NotSupportedException("E5061-29: unexpected response [" + sr + "].");
                }
            }
            finally
            {
                // Both streams are disposed on every path; output is null if TransactStream threw.
                output?.Dispose();
                input.Dispose();
            }
        }
        #endregion

        #region overriden-methods
        protected override void OnEnterState(StateBase snew)
        {
            bool notify = false;

            // The base class runs first, so the per-state work below sees the new state as
            // current.
            base.OnEnterState(snew);

            switch (snew)
            {
                case Lookup _:
                    this.LookupWork();
                    break;

                case Connecting _:
                    this.ConnectWork();
                    break;

                // Listed before Failed and Ready, which they derive from, so entering them neither
                // completes waiters nor reschedules; ProcessTimer starts their refresh work.
                case Refreshing _:
                case Polling _:
                    break;

                // Waiters get the failure, and the polling timer is set so the node retries on its
                // own.
                case Failed f:
                    notify = true;
                    this._readywaiters.Complete(f.Error);
                    this.ScheduleRefresh();
                    break;

                case Ready r:
                    notify = true;
                    this._readywaiters.Complete();
                    this.ScheduleRefresh();
                    break;
            }

            // StateChanged fires only on entering Ready or Failed, never on the intermediate
            // states.
            if (notify)
                this.TriggerStateChanged();
        }

        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);
            // Leaving any state cancels the node's pending timer, so only a timer set by the
            // latest Ready or Failed can fire.
            this.Scheduler.CancelTimeout(this);
        }
        #endregion

        #region helper-methods
        /// <summary>
        /// An interval of 0 is picked from the current state: 20 in Failed or Polling, 60
        /// otherwise; a routing change passes 1.0 to refresh sooner.
        /// </summary>
        private void ScheduleRefresh(double interval = 0.0)
        {
            if (0.0 == interval)
                interval = this.State is Failed ? this.PollingInterval : this.RefreshInterval;

            // The timer only queues a TimerEvent, so the refresh is handled in order with other
            // events.
            this.Scheduler.SetTimeout(this, interval, () => this.QueueEvent(new TimerEvent()));
        }

        private void TriggerStateChanged()
        {
            this.StateChanged?.Invoke(this, null);
        }
        #endregion

        #region event-processing
        void ProcessStatusInquiry(StatusInquiryEvent e)
        {
            bool wait = false;
            Exception error = null;
            try
            {
                // The first inquiry from Initial starts the lookup; later inquiries find the node
                // in a later state.
                if (this.State is Initial)
                    this.SetState(new Lookup());

                switch(this.State)
                {
                    case Lookup _:
                        // The event stays open only when Enqueue reports it queued; otherwise it
                        // is completed below.
                        wait = this._readywaiters.Enqueue(e);
                        break;

                    case Ready _:
                        e.Result = this.GetCurrentStatus();
                        break;

                    // Also reached in Polling; a null stored error is replaced with a generic one
                    // so the caller always gets an exception.
                    case Failed f:
                        error = f.Error ?? new ApplicationException("E5080-11: unknown error.");
                        break;

                    default:
                        // Connecting reaches this branch, so an inquiry made while connecting
                        // fails instead of waiting.
                        throw new InvalidOperationException("E5061-18: status unavailable in state [" + this.State + "].");
                }
            }
            catch (Exception exc)
            {
                error = exc;
            }

            if (false == wait)
                e.Complete(error);
        }

        void ProcessLookupComplete(LookupCompleteEvent e)
        {
            try
            {
                // Endpoints are registered before the state check, so refresh lookups in
                // Refreshing or Polling also update them.
                this.Services.RegisterEndpoints(e.Found.Endpoints);

                switch (this.State)
                {
                    case Lookup _:
                        this.SetState(new Connecting());
                        break;

                    case Refreshing _:
                    case Failed _:
                        break;

                    default:
                        this.ReportUnhandledEvent(e);
                        break;
                }
            }
            catch(Exception exc)
            {
                // A failure is queued as an ErrorEvent instead of thrown, so ProcessError moves
                // the node to Failed.
                this.QueueEvent(new ErrorEvent(exc));
            }
        }

        void ProcessBindingStatus(BindingStatusEvent e)
        {
            switch (this.State)
            {
                case Connecting _:
                    this._status = e.BS;
                    // Available services make the node Ready; otherwise it fails with a fixed
                    // error and the debug form of the status is logged.
                    if (e.BS.IsAvailable)
                        this.SetState(new Ready());
                    else
                    {
                        this.Warning(true, "E5061-25: scheme services unavailable, fail:", e.BS.ToDebugString());
                        this.SetState(new Failed(new ApplicationException("E5061-25: scheme services unavailable.")));
                    }
                    break;

                case Polling p:
                    this._status = e.BS;
                    if (this._status.IsAvailable)
                        this.SetState(new Ready());
                    else
                    {
                        // Reverting keeps the original error and makes Failed schedule the next
                        // poll on entry.
                        this.SetState(p.Previous); // revert back...
                        this.ScheduleRefresh();
                    }
                    break;

                // During a refresh the new status is stored; the node returns to Ready if the
                // services are available and fails otherwise.
                case Refreshing f:
                    this._status = e.BS;
                    if (e.BS.IsAvailable)
                        this.SetState(new Ready()); // update...
                    else
                        this.SetState(new Failed(new ApplicationException("E5061-25: scheme services unavailable.")));
                    break;

                default:
                    this.ReportUnhandledEvent(e);
                    break;
            }
        }

        /// <summary>
        /// Also matches Refreshing and Polling through derivation; a routing change cuts the timer
        /// to 1.0 so a refresh follows soon.
        /// </summary>
        void ProcessAdapterRoutingChange(AdapterRoutingChangeEvent e)
        {
            switch (this.State)
            {
                case Failed f:
                    this.ScheduleRefresh(1.0);
                    break;

                case Ready r:
                    this.ScheduleRefresh(1.0);
                    break;

                default:
                    // ignore
                    break;
            }
        }

        /// <summary>
        /// Ready moves to Refreshing and Failed to Polling, keeping the failed state; refresh work
        /// then starts in the new state.
        /// </summary>
        void ProcessTimer(TimerEvent e)
        {
            switch (this.State)
            {
                case Ready r:
                    this.SetState(new Refreshing());
                    this.RefreshWork();
                    break;

                case Failed f:
                    this.SetState(new Polling(f));
                    this.RefreshWork();
                    break;

                default:
                    this.ReportUnhandledEvent(e);
                    break;
            }
        }

        void ProcessError(ErrorEvent e)
        {
            switch (this.State)
            {
                // A failed poll replaces the previous error with the new one.
                case Polling p:
                    this.SetState(new Failed(e.Error)); // fail
                    break;

                // An error while already failed keeps the original error and is only reported.
                case Failed f:
                    this.ReportUnhandledEvent(e);
                    break;

                // Lookup, Connecting and Refreshing all fail here with the new error.
                default:
                    this.SetState(new Failed(e.Error)); // fail
                    break;
            }
        }
        #endregion

        #region service-workers
        async Task<ServiceLookupResult> LookupTask()
        {
            var query = new ServiceLookupParameters();
            query.ServiceName = this.ServiceName;
            query.Depth = 1;

            ServiceLookupResult found = await base.ServiceLookup(query);
            return found;
        }

        /// <summary>
        /// Runs as async void, so every exception is caught here and queued as an ErrorEvent; the
        /// result reaches the node only as a queued event.
        /// </summary>
        async void LookupWork()
        {
            try
            {
                ServiceLookupResult found = await this.LookupTask();
                this.QueueEvent(new LookupCompleteEvent(found));
            }
            catch(Exception exc)
            {
                this.QueueEvent(new ErrorEvent(exc));
            }
        }

        /// <summary>
        /// Reports the readiness wait's outcome as a BindingStatusEvent that ProcessBindingStatus
        /// handles while Connecting.
        /// </summary>
        async void ConnectWork()
        {
            try
            {
                ClientBindingStatus bs = await this.Services.WaitReady(false);
                this.QueueEvent(new BindingStatusEvent(bs));
            }
            catch (Exception exc)
            {
                this.QueueEvent(new ErrorEvent(exc));
            }
        }

        private ClientBindingStatus GetCurrentStatus()
        {
            // Returns a clone so callers cannot change the stored status; null if no status has
            // arrived yet.
            return this._status?.Clone();
        }

        /// <summary>
        /// The three steps run in order, and the lookup result is queued before the readiness wait,
        /// so endpoints are registered first.
        /// </summary>
        async void RefreshWork()
        {
            try
            {
                this.Trace(this.Verbose, LogSeverity.debug, "R5098-10: refresh manifest ...");
                var endpoints = await this.Scheme.GetEndpoints();

                this.Trace(this.Verbose, LogSeverity.debug, "R5098-10: refresh service lookup ...");
                var found = await this.LookupTask();
                this.QueueEvent(new LookupCompleteEvent(found));

                this.Trace(this.Verbose, LogSeverity.debug, "R5098-10: refresh services ...");
                var status = await this.Services.WaitReady(true);
                this.QueueEvent(new BindingStatusEvent(status));
            }
            catch(Exception exc)
            {
                // Logged as a warning even when Verbose is off, then turned into an ErrorEvent.
                this.Trace(true, LogSeverity.warning, "W5099-03: refresh work failed: " + exc.Message, exc);
                this.QueueEvent(new ErrorEvent(exc));
            }
        }
        #endregion

        private void OnAdapterRoutingChange(object sender, EventArgs e)
        {
            // trigger an event queue to prevent deadlock...
            this.QueueEvent(new AdapterRoutingChangeEvent());
        }
    }
}
