/*
 * Runs one consensus node over a network adapter and a database as a chain of states driven by
 * events queued onto the base class's signal-processing thread. Start queues a StartEvent, then:
 * open the database and derive the node address, let the base class load, bind the adapter, look
 * up and publish the contingent's service, and inject into the contingent until Ready. Incoming
 * messages reach Transact, which hands consensus messages to the base class under a lock and
 * routes quota, status and relay messages to handlers. Those handlers turn resolver responses back
 * into queued events. Storage, replication, authentication, session and control services are
 * created lazily on first use, and any handler exception moves the node into Failed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.IO;

using DRATAVEL.Security;
using Common;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Storage.Abstract;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Consensus.Replication;
using BRIVOTEC.Consensus.Database.Abstract;
using DORLERIA.Streams.Abstract;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Consensus.Database;
using Common.Stateful;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;

using DRATAVEL.Network.Abstract;
using DRATAVEL.SQL.Abstract;

using DORLERIA.Streams.Caching;
using BRIVOTEC.Network.Physical;
using System.Collections;

using BRIVOTEC.Network.Abstract;

using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus;
using Log = Common.Log;

namespace BRIVOTEC.Consensus
{
    /// <summary>
    /// Represents a consensus node implementation that uses network data sources. Thread-safe derived class that
    /// serializes ProcessSignal() calls.
    /// </summary>
    public class NetworkConsensusNode : ConsensusNode, INetworkNodeOptions
    {
        /// <summary>
        /// Each Lazy field gets its factory in the constructor, and nothing is built until the
        /// first .Value. Under the default Lazy mode, an exception thrown by a factory is cached
        /// and rethrown on every later access.
        /// </summary>
        private readonly Lazy<CUBEPublicKeyInfo> _instancekeypair;
        private readonly Lazy<ReplicationService> _replicationserivce;
        private readonly Lazy<AuthenticationHost> _authenticationmanager;
        private readonly Lazy<ContingentControlHandler> _controlhandler;
        private readonly Lazy<HostSessionManager> _sessionmanager;
        private readonly Lazy<ILocalStreamRepository> _lsr;
        private readonly Lazy<IStorageService> _storage;
        /// <summary>
        /// Stays null until DatabaseOpen runs while handling DatabaseSetupEvent, so Database and
        /// ConnectionFactory are unusable before that point.
        /// </summary>
        private IBRIVOTECDA _databaseaccessor;
        private readonly Lazy<DRATAVEL.Network.DRATAVELWebDispatcher> _dispatcher;

        public INetworkAdapter Adapter { get; }
        public override NetworkAddress Address
        {
            get
            {
                return _address;
            }
        }
        /// <summary>
        /// Assigned only at the end of DatabaseSetup, so Address is null until the database step
        /// succeeds. CreateStorage reads it, so Storage must not be first touched earlier.
        /// </summary>
        private NetworkAddress _address;
        /// <summary>
        /// Each read builds a new ticket instance rather than returning a shared one.
        /// </summary>
        public IAuthorizationTicket AnonymousTicket => new AuthorizationTicket() { UserName = "anonymous" };
        internal AuthenticationHost Authentication => _authenticationmanager.Value;
        public string ConnectionString { get; }
        public override string ContingentName { get; }
        internal ContingentControlHandler Control => _controlhandler.Value;
        internal DRATAVEL.Network.DRATAVELWebDispatcher Dispatcher => _dispatcher.Value;
        public override IBRIVOTECDA Database => _databaseaccessor;
        /// <summary>
        /// Casts the current database accessor, so it throws if Database is still null or does not
        /// implement IDatabaseConnectionSource; the replication service and per-request database
        /// access both depend on it.
        /// </summary>
        internal Func<IDbConnection> ConnectionFactory => ((IDatabaseConnectionSource)Database).ConnectionFactory;
        protected int DatabaseNodeID { get; private set; }
        protected override object InstanceKeyPair => _instancekeypair.Value;
        public bool IsServicePublished { get; private set; }
        internal HostSessionManager SessionManager => _sessionmanager.Value;
        public string LocalDirectory { get; }
        protected ILocalStreamRepository LSR => _lsr.Value;
        public override string NetworkName { get; }
        internal IReplicationService Replication => _replicationserivce.Value;
        internal RequestMonitor Requests { get; }
        /// <summary>
        /// Holds the timestamp of the last lookup request sent; TriggerServiceLookup compares it
        /// with ServiceLookupResultReceived to tell whether a lookup is still outstanding.
        /// </summary>
        protected DateTime ServiceLookupRequestPending { get; private set; }
        protected DateTime ServiceLookupResultReceived { get; private set; }
        /// <summary>
        /// Resolved from the adapter's services on every access; the instance key pair and
        /// DatabaseSetup both go through it.
        /// </summary>
        protected override ISecurityProvider Security => Adapter.GetService<ISecurityProvider>();
        protected IStorageService Storage => _storage.Value;


        /// <summary>
        /// Runs once before the first instance is used and maps each listed consensus message type
        /// to ContingentMessageSerializer in the shared registry, so these types must be registered
        /// before any node sends or receives them.
        /// </summary>
        static NetworkConsensusNode()
        {
            var registry = MessageTypeRegistry.Instance;

            registry.Register(typeof(InsertRequest), typeof(ContingentMessageSerializer));
            registry.Register(typeof(MasterMessage), typeof(ContingentMessageSerializer));
            registry.Register(typeof(QueryMessage), typeof(ContingentMessageSerializer));
            registry.Register(typeof(AttachMessage), typeof(ContingentMessageSerializer));
            registry.Register(typeof(QuotaControlMessage), typeof(ContingentMessageSerializer));
            registry.Register(typeof(StatusMessage), typeof(ContingentMessageSerializer));
            registry.Register(typeof(CertificateMessage), typeof(ContingentMessageSerializer));
            registry.Register(typeof(FailureMessage), typeof(ContingentMessageSerializer));
            registry.Register(typeof(SynchronizeMessage), typeof(ContingentMessageSerializer));
            registry.Register(typeof(CongregateMessage), typeof(ContingentMessageSerializer));
        }
        /// <summary>
        /// Only the ConsensusMessage branch of Transact takes this lock, so base.Transact never
        /// runs on two threads at once, while relay and quota handling are not serialized by it.
        /// </summary>
        private Object _transactlock = new Object();

        /// <summary>
        /// Create a consensus node that accesses a database and uses a network adapter. A
        /// database must have been configured to provide tables created in a manner consistent
        /// with an R4744 consensus engine implementation.
        /// </summary>
        public NetworkConsensusNode(INetworkAdapter adapter, string networkname, string database, string contingent, string localdirectory = null)
        {
            // Null adapter or database arguments throw immediately, and the names are stored
            // lower-cased, so "Alpha" and "alpha" give the same key term and the same computed
            // address.
            Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            ConnectionString = database ?? throw new ArgumentNullException(nameof(database));
            ContingentName = contingent.ToLower();
            NetworkName = networkname.ToLower();
            LocalDirectory = localdirectory;

            // Tracks requests sent through SendToNetwork with a response handler, so Transact can
            // match a later response to its handler.
            this.Requests = new RequestMonitor(this);

            _instancekeypair = new Lazy<CUBEPublicKeyInfo>(CreateInstanceKeyPair);
            _lsr = new Lazy<ILocalStreamRepository>(ValidateLSR);
            _storage = new Lazy<IStorageService>(CreateStorage);
            _replicationserivce = new Lazy<ReplicationService>(CreateReplicationService);
            _authenticationmanager = new Lazy<AuthenticationHost>(CreateAuthenticationManager);
            _sessionmanager = new Lazy<HostSessionManager>(ValidateSessionManager);
            _controlhandler = new Lazy<ContingentControlHandler>(ValidateControlHandler);
            // The dispatcher is bound to the same connection string and local directory as the
            // node; LocalDirectory may be null here, since the dispatcher is built without
            // checking it.
            _dispatcher = new Lazy<DRATAVEL.Network.DRATAVELWebDispatcher>(() => new DRATAVEL.Network.DRATAVELWebDispatcher().WithConnectionString(ConnectionString).WithLocalCacheDirectory(LocalDirectory));

            // register for events being notified on this contexts own signal processing thread:
            AddHandler<StartEvent>(ProcessStart);
            // Each handler is registered by event type, and QueueEvent later delivers events of
            // that type to it one at a time on the signal-processing thread.
            AddHandler<DatabaseSetupEvent>(ProcessDatabaseSetup);
            AddHandler<DatabaseConnectedEvent>(ProcessDatabaseConnected);
            AddHandler<ServiceLookupResultEvent>(ProcessServiceLookupResult);
            AddHandler<ServiceLookupUnsuccessfulEvent>(ProcessServiceLookupUnsuccessful);
            AddHandler<ServicePublishResultEvent>(ProcessServicePublishResult);
            AddHandler<ErrorEvent>(ProcessError);
            AddHandler<TickEvent>(ProcessTick);

            Adapter.Tick += (object sender, EventArgs args) =>
                QueueEvent(new TickEvent()); // queue tick to serialize SignalProcess() when used with concurrent adapter
        }
        /// <summary>
        /// Off by default; a derived class can override it to trace the node id chosen in
        /// DatabaseSetup.
        /// </summary>
        protected virtual bool ShowSetup => false;
        protected virtual bool ShowContingent => Common.ClassTrace.IsTraceEnabled(typeof(ConsensusNodeContingentTraceFlag));

        /// <summary>
        /// Tick events arrive on every adapter tick, so they are kept out of event display while
        /// every other event type stays visible.
        /// </summary>
        protected override bool ShouldShowEvent(object e)
        {
            return !(e is TickEvent);
        }

        /// <summary>
        /// Validate that we can use the LSR.
        /// </summary>
        private ILocalStreamRepository ValidateLSR()
        {
            // Needs a non-empty LocalDirectory that exists when first called. Otherwise a
            // NotSupportedException is thrown through LSR, and because Lazy caches it, every later
            // CreateCallContext fails the same way.
            ILocalStreamRepository lsr = null;

            if (string.IsNullOrEmpty(this.LocalDirectory))
            {
                throw new NotSupportedException("E4751-14: CUBE node LSR not supported.");
            }
            else if (!Directory.Exists(this.LocalDirectory))
            {
                throw new NotSupportedException("E4751-15: CUBE node LSR directory not found.");
            }
            else
            {
                lsr = new LocalStreamRepository(this.LocalDirectory);
                this.Trace(Verbose, "M4751-16: CUBE node {0} using LSR {1}.", NetworkName.Quote(), LocalDirectory.Quote());
            }
            return lsr;
        }

        private AuthenticationHost CreateAuthenticationManager()
        {
            return new AuthenticationHost(this);
        }
        private HostSessionManager ValidateSessionManager()
        {
            return new HostSessionManager(this);
        }
        private ContingentControlHandler ValidateControlHandler()
        {
            return new ContingentControlHandler(this);
        }
        private CUBEPublicKeyInfo CreateInstanceKeyPair()
        {
            // The term joins the contingent and network names, so contingent "alpha" on network
            // "net1" gives "U4068-02:alpha:net1", and the same pair always passes the same term to
            // CreatePublicKey.
            var term = "U4068-02:" + this.ContingentName + ":" + this.NetworkName;
            var result = this.Security.CreatePublicKey(term);
            return result;
        }
        private IStorageService CreateStorage()
        {
            // Reads Address, so this must not run before DatabaseSetup has stored it, or the
            // storage service receives a null address.
            var storage = new Storage.CUBE4751StorageService(Address);
            Trace(Verbose, "U4751-02: CUBE using storage driver [{0}].", storage);
            return storage;
        }

        private ReplicationService CreateReplicationService()
        {
            // Uses ConnectionFactory, so the replication service can only be created once
            // DatabaseOpen has set the database accessor.
            var replication = new ReplicationService(ConnectionFactory);
            Trace(false, "U4755-06: using replication driver [{0}].", replication);
            return replication;
        }

        /// <summary>
        /// Startup
        /// </summary>
        public void Start()
        {
            // Only queues the event; ProcessStart acts on it solely in the Initial state, so a
            // second call merely reports an unhandled event.
            QueueEvent(new StartEvent());
        }
        // </Consensus Event Handling>

        //  <messages exchanged interactions between consensus nodes, not involving clients>
        private bool WantMessageTypeRelay(ushort mtus)
        {
            MessageKind mtk;

            // The raw type id is cast to MessageKind, and exactly the five kinds that Transact
            // routes under RelayMessage are accepted; any other value, including ones with no
            // named kind, gives false.
            switch (mtk = (MessageKind)mtus)
            {
                case MessageKind.StorageMessage:
                case MessageKind.ReplicationMessage:
                case MessageKind.AuthenticationMessage:
                case MessageKind.ClientStatus:
                case MessageKind.ControlInterface:
                    return true;
            }
            return false;
        }
        // <IPhysicalEndpointMessageFilter> for host
        public bool WantRelay(Message message)
        {
            // Lets the host accept a message only if it is a RelayMessage whose type id is one of
            // the relay kinds this node serves.
            return
                (message is RelayMessage rm) &&
                WantMessageTypeRelay(rm.Type.TypeID);
        }
        // </IPhysicalEndpointMessageFilter> for host
        // </messages exchanged interactions between consensus nodes, not involving clients>

        // <utilities>
        protected override IFunctionCallContext CreateCallContext(IAuthorizationTicket ticket = null)
        {
            // Builds a fresh context per call, and a null ticket falls back to a new anonymous
            // ticket. Reading LSR here runs ValidateLSR on first use, so contexts need a valid
            // local directory.
            var fcc = new NetworkCallContext();
            fcc.DA = Database;
            fcc.LSR = LSR;
            fcc.Ticket = ticket ?? AnonymousTicket;
            // The repository functions check access and read the host's identity through the
            // dispatcher of this node's database and local directory.
            fcc.Dispatcher = Dispatcher;
            // The database access left in the context is created from the shared connection
            // factory for this context's ticket, so repository calls run under the caller's ticket
            // rather than the node's anonymous one.
            fcc.DA = BRIVOTECDatabaseFactory.CreateDatabase(ConnectionFactory, fcc.Ticket);
            return fcc;
        }

        protected override void Transact(TransactContext context)
        {
            // handled only controls the warning below; responses starts empty, so context.Send
            // still receives an empty sequence when nothing is produced.
            bool handled = false;

            // consensus or DSP message?
            IEnumerable<Message> responses = new Message[0];
            var message = context.Input;
            var ticket = context.Ticket;

            switch (message)
            {
                // Consensus messages are processed entirely by the base class, which does its own
                // sending, so responses stays empty for them.
                case ConsensusMessage cm:
                    lock (this._transactlock)
                    {
                        base.Transact(context);
                    }
                    handled = true;
                    break;

                case QuotaControlMessage qm:
                    // ToList runs the iterator now, so the quota trace and response building
                    // happen inside Transact and not later during sending.
                    responses = OnQuotaInquiry(qm).ToList();
                    handled = true;
                    break;

                default:
                    // A response that matches a pending request goes to that request's handler;
                    // the break leaves the outer switch, so type-based routing below is skipped
                    // for it.
                    if (message.IsResponse)
                    {
                        // </proactive request received>
                        var request = this.Requests.TryGetPendingRequest(message);

                        if (request != null)
                        {
                            responses = request.Handler(message);
                            handled = true;
                            break;
                        }
                    }
                    switch (message)
                    {
                        // handle service status messages:
                        case NetworkStatusMessage nm:
                            // Only network status responses carrying a lookup or publication
                            // resolver element count as handled; other status messages fall
                            // through to the unhandled warning.
                            if (nm.IsResponse)
                            {
                                handled = OnNetworkStatusResponse(nm);
                            }
                            else
                            {
                            }
                            break;
                        case ServiceStatusMessage sm:
                            if (sm.IsResponse)
                            {
                            }
                            break;
                        // Storage, client-status and control requests go through
                        // ReceiveFunctionalRequest to get a ticket-bound call context, while
                        // replication and authentication receive the raw relay and are
                        // materialized with ToArray.
                        case RelayMessage rm:
                            switch ((MessageKind)rm.Type.TypeID)
                            {
                                case MessageKind.StorageMessage:
                                    // ReceiveStorageRequest is an iterator, so the storage call
                                    // runs only when these responses are enumerated.
                                    responses = ReceiveFunctionalRequest(rm, ticket, ReceiveStorageRequest);
                                    handled = true;
                                    break;
                                case MessageKind.ReplicationMessage:
                                    responses = Replication.ReceiveMessage(rm).ToArray();
                                    handled = true;
                                    break;
                                case MessageKind.AuthenticationMessage:
                                    responses = this.Authentication.ReceiveMessage(rm).ToArray();
                                    handled = true;
                                    break;
                                case MessageKind.ClientStatus:
                                    responses = ReceiveFunctionalRequest(rm, ticket, this.SessionManager.ReceiveMessage);
                                    handled = true;
                                    break;
                                case MessageKind.ControlInterface:
                                    responses = ReceiveFunctionalRequest(rm, ticket, this.Control.ReceiveMessage);
                                    handled = true;
                                    break;
                            }
                            break;
                    }
                    break;
            }

            // Unhandled messages are only warned about; the send below still runs, normally with
            // an empty response list.
            if (!handled)
            {
                // Handle whatever else.
                Warning(true, "W4056-14: CUBE node message [{0}] was not handled:", message, ObjectDebugFormatter.ToDebugString(message));
            }
            context.Send(responses);
        }

        protected override void OnEnterState(StateBase snew)
        {
            // The base state handling runs first, then the state-specific actions below.
            base.OnEnterState(snew);

            switch (snew)
            {
                case SetupDatabase _:
                    // Database work is queued as its own event instead of being done inside the
                    // state change, so it runs as a separate step and its failures become an
                    // ErrorEvent.
                    QueueEvent(new DatabaseSetupEvent());
                    break;
                case SetupContingentLookup _:
                    SendServiceLookupRequest();
                    break;
                case SetupPublish _:
                    SendServicePublishRequest();
                    break;
                case SetupConnect _:
                // Both states broadcast status to the known remote nodes on entry; in Injection,
                // ProcessTick repeats this every five seconds.
                case Injection _:
                    SendStatusBroadcast();
                    break;
                case Ready _:
                    Log.Create(LogSeverity.success).WithHeader("[{0,-30}] M4745-11: CUBE node {1} [{2}] is ready with {3} nodes.", this, Address, this.InstanceSubject, this.Contingent.NumberOfConsensusNodes).Submit();
                    // The handler is attached only while Ready and detached in OnExitState when
                    // leaving Ready, so each entry and exit stay paired.
                    Adapter.Tick += this.OnAdapterTick;
                    break;
            }
        }
        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);

            switch (sold)
            {
                case SetupPublish _:
                    // A further lookup is sent only when State is Injection here, which is where
                    // ProcessServicePublishResult moves the node after a successful publish.
                    if (this.State is Injection)
                    { // retry after publishing ourselves
                        SendServiceLookupRequest();
                    }
                    break;
                case Ready _:
                    Adapter.Tick -= this.OnAdapterTick;
                    break;
            }
        }
        protected override void OnLoadingCompleted()
        {
            // The adapter is bound only after the base class finishes loading, and the contingent
            // lookup starts right after.
            Adapter.Bind(this, BindAction.Bind);
            SetState(new SetupContingentLookup());
        }
        // </state evolution>

        // <service function response handlers> which handle the responses by queueing events for serialized evaluation on contexts signal processing thread
        private void OnAdapterTick(object sender, EventArgs e)
        {
            QueueEvent(new TickEvent());
        }
        private void ProcessStart(StartEvent e)
        {
            if (this.State is Initial)
            {
                SetState(new SetupDatabase());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }
        /// <summary>
        /// DatabaseOpen must come first, because DatabaseSetup calls OpenNode on the accessor it
        /// creates; any failure is queued as an ErrorEvent, which moves the node to Failed.
        /// </summary>
        private void ProcessDatabaseSetup(DatabaseSetupEvent e)
        {
            try
            {
                DatabaseOpen();
                DatabaseSetup();

                QueueEvent(new DatabaseConnectedEvent());
            }
            catch (Exception ex)
            {
                QueueEvent(new ErrorEvent(ex));
            }
        }
        private void ProcessDatabaseConnected(DatabaseConnectedEvent e)
        {
            try
            {
                // The base class's Loading state takes over from here and ends in
                // OnLoadingCompleted, which starts the lookup.
                if (this.State is SetupDatabase)
                {
                    SetState(new ConsensusNode.Loading());
                }
                else
                {
                    ReportUnhandledEvent(e);
                }
            }
            catch (Exception ex)
            {
                QueueEvent(new ErrorEvent(ex));
            }
        }
        private void ProcessServiceLookupResult(ServiceLookupResultEvent e)
        {
            try
            {
                // Each endpoint gets a node monitor keyed by its service address, is registered
                // under this contingent's name, and is bound on the adapter; a repeated address
                // reuses whatever monitor AcquireMonitor returns.
                foreach (var sd in e.Endpoints)
                {
                    var cnm = this.Contingent.AcquireMonitor(sd.ServiceAddress);
                    cnm.RegisterService(ContingentName);
                    cnm.RegisterEndpoint(sd);
                    Adapter.Bind(sd, BindAction.Bind);
                }
                AssessContingentStatus();

                // Only the first lookup result advances the state; results from periodic lookups
                // just refresh the monitors and status.
                if (this.State is SetupContingentLookup)
                {
                    SetState(new SetupPublish());
                }
            }
            catch (Exception ex)
            {
                QueueEvent(new ErrorEvent(ex));
            }

        }
        private void ProcessServiceLookupUnsuccessful(ServiceLookupUnsuccessfulEvent e)
        {
            // The first node of a contingent finds no other: it publishes itself all the same, and
            // the periodic lookups find the nodes that publish later.
            if (this.State is SetupContingentLookup)
            {
                SetState(new SetupPublish());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }
        private void ProcessServicePublishResult(ServicePublishResultEvent e)
        {
            // A result built from an exception has Successful false, so a failed publish leaves
            // the node in SetupPublish and IsServicePublished false.
            IsServicePublished = e.Successful;
            AssessContingentStatus();
            if (this.State is SetupPublish && IsServicePublished)
            {
                SetState(new Injection());
            }
        }
        private void ProcessTick(TickEvent e)
        {
            // Runs on every tick; TriggerServiceLookup itself decides whether a new lookup is due.
            TriggerServiceLookup(false);

            if (this.State is Injection injection)
            {
                // TimeEntered is reused as the time of the last broadcast. With entry at t=0 s, a
                // tick at t=6 s sends and resets it to 6, so the next send needs a tick after t=11
                // s.
                if (injection.TimeEntered.AddSeconds(5) < DateTime.UtcNow)
                {
                    injection.TimeEntered = DateTime.UtcNow;

                    /// Exchange status to help form a contingent.
                    /// 
                    SendStatusBroadcast();
                }
            }
            PerformTasks();
        }
        private void TriggerServiceLookup(bool force)
        {
            // An unforced lookup needs the last response newer than the last request and over ten
            // seconds old. With a request at t=0 and a response at t=1, a tick at t=12 sends; both
            // start at the default value, so there are no periodic lookups before the first
            // response.
            if (force ||
                (ServiceLookupRequestPending < ServiceLookupResultReceived &&
                ServiceLookupResultReceived.AddSeconds(10) < DateTime.UtcNow)
                )
            {
                SendServiceLookupRequest();
            }
        }
        private void ProcessError(ErrorEvent e)
        {
            // Only the first error is logged and stored; later errors while already Failed are
            // dropped.
            if (!(this.State is Failed))
            {
                Warning(true, "W4057-04: consensus node failed [" + e.Error.GetType().Name + "]: " + e.Error.Message, e.Error);
                SetState(new Failed(e.Error));
            }
        }

        private void DatabaseOpen()
        {
            // The node's own database accessor always uses the anonymous ticket; per-request
            // access is created separately in CreateCallContext.
            var ticket = AnonymousTicket;
            _databaseaccessor = BRIVOTECDatabaseFactory.CreateDatabase(ConnectionString, ticket);
            _databaseaccessor.Tag = Tag;
        }
        private void DatabaseSetup()
        {
            NetworkAddress address;

            // The address is derived from the network name and the instance public key, and
            // OpenNode registers it with the key id, PEM-encoded key and contingent to return the
            // node id. The field is assigned only once OpenNode returns.
            var cpki = this.Security.LoadPublicKey(InstanceKeyPair);
            var pemkey = this.Security.Encode(cpki, SecurityFormat.SubjectPublicKey);
            address = NetworkAddressManager.ComputeAddress(NetworkName, cpki);
            DatabaseNodeID = this.Database.OpenNode(address, NetworkName, cpki.KeyIdentifier, pemkey, ContingentName);
            _address = address;
            Trace(ShowSetup, "M4056-13: consensus node " + this.Address + " using id " + DatabaseNodeID + ".");
        }
        private void SendServiceLookupRequest()
        {
            var sre = NetworkMessageFactory.CreateServiceLookup(this.ContingentName);
            var nsm = NetworkMessageFactory.CreateNetworkStatusRequest(this, Adapter.LocalAddress).WithTimestamp().WithContent(sre);
            // Recording this timestamp blocks periodic lookups in TriggerServiceLookup until a
            // response with a later timestamp is received.
            ServiceLookupRequestPending = nsm.Timestamp;
            SendToNetwork(nsm);
        }
        private bool ReceiveServiceLookupResponse(ServiceResolverElement sre, NetworkStatusMessage message)
        {
            Trace(ShowServiceResolver, "M4058-10: service resolver lookup response [{0}] ...", sre.StatusCode);

            // Stored for every response regardless of status, which re-enables periodic lookups
            // ten seconds later.
            this.ServiceLookupResultReceived = message.Timestamp;

            // Any status other than Successful, including unknown codes, is treated as no
            // endpoints found; the method always reports the message as handled.
            switch (sre.StatusCode)
            {
                case ServiceResolverStatusCode.Successful:
                    QueueEvent(new ServiceLookupResultEvent(sre.Endpoints));
                    break;
                case ServiceResolverStatusCode.BindingsUnavailable:
                default:
                    QueueEvent(new ServiceLookupUnsuccessfulEvent());
                    break;
            }
            return true;
        }
        private void SendServicePublishRequest()
        {
            try
            {
                // Unlike the lookup, no timestamp is set. A failure while building or sending is
                // turned directly into a failed publish result, so the state machine sees it like
                // a negative response.
                var sre = NetworkMessageFactory.CreateServicePublication(Adapter, this, this.ContingentName);
                var nsm = NetworkMessageFactory.CreateNetworkStatusRequest(this, Adapter.LocalAddress).WithContent(sre);
                SendToNetwork(nsm);
            }
            catch (Exception ex)
            {
                Warning(true, "W4058-03: service publish request failed: " + ex.Message, ex);
                QueueEvent(new ServicePublishResultEvent(ex));
            }
        }
        private bool ReceiveServicePublishResponse(ServiceResolverElement sre)
        {
            QueueEvent(new ServicePublishResultEvent(sre));
            return true;
        }
        private bool OnNetworkStatusResponse(NetworkStatusMessage networkstatus)
        {
            bool handled = false;

            // Only the first resolver element in the contents is considered, and an action other
            // than lookup or publication leaves the message unhandled.
            var sre = networkstatus.Contents.OfType<ServiceResolverElement>().FirstOrDefault();

            if (sre != null)
            {
                switch (sre.Action)
                {
                    case ServiceResolverAction.Lookup:
                        handled = ReceiveServiceLookupResponse(sre, networkstatus);
                        break;
                    case ServiceResolverAction.Publication:
                        handled = ReceiveServicePublishResponse(sre);
                        break;
                }
            }
            return handled;
        }
        private void AssessContingentStatus()
        {
            this.Trace(ShowContingent, "M4058-02: service" + (IsServicePublished ? "" : " not") + " published, currently " + this.Contingent.Nodes.Count() + " node(s).");

            // Selects nodes that have a service assigned but are not members, have not started
            // synchronizing and have no status pending; they receive status only during Injection.
            var unknown = this.Contingent.Nodes.Where(n => n.IsServiceAssigned && !n.IsMember && n.Synchronization == SynchronizationState.NotStarted && !n.IsStatusPending).ToList();

            if (this.State is Injection)
            {
                foreach (var uc in unknown)
                {
                    SendStatusToNode(uc);
                }
            }
        }

        /// <summary>
        /// Answers with sender and recipient swapped and a single promise naming this node's
        /// address. As an iterator, nothing here runs until the result is enumerated.
        /// </summary>
        private IEnumerable<Message> OnQuotaInquiry(QuotaControlMessage request)
        {
            var response = new QuotaControlMessage();

            response.RequestTimestamp = request.Timestamp;
            response.Recipient = request.Sender;
            response.Sender = request.Recipient;

            var sep = new ServiceEndpointDescriptor();
            sep.ServiceAddress = Address;

            var promise = new QuotaPromise();
            promise.Provider = sep;

            response.Promises = new[] { promise }.ToList();

            Trace(true, "R4781-05: CUBE node QUOTA inquiry:", ObjectDebugFormatter.ToDebugString(request), ObjectDebugFormatter.ToDebugString(response));

            yield return response;
        }

        /// <summary>
        /// Converts the message ticket and builds a new call context for each request, so no
        /// context is shared between requests.
        /// </summary>
        private IEnumerable<Message> ReceiveFunctionalRequest(RelayMessage request, IContingentAccessTicket ticket, Func<IFunctionCallContext, RelayMessage, IEnumerable<Message>> handler)
        {
            var guat = CreateAuthorizationTicket(ticket);
            var fcc = CreateCallContext(guat);
            var response = handler(fcc, request);
            return response;
        }
        /// <summary>
        /// Produces exactly one response, and only when enumerated.
        /// </summary>
        private IEnumerable<Message> ReceiveStorageRequest(IFunctionCallContext fcc, RelayMessage request)
        {
            var response = this.Storage.ProcessRequest(fcc, request);
            yield return response;
        }

        protected override IReplicationContext CreateReplicationContext(IDistributedState ds)
        {
            return new ConsensusReplicationContext(this, ds);
        }

        /// <summary>
        /// A message without authentication data yields a null ticket rather than the anonymous
        /// one; a token that Authentication cannot resolve throws, which aborts handling of that
        /// message.
        /// </summary>
        protected override IContingentAccessTicket GetMessageTicket(Message message)
        {
            IContingentAccessTicket mticket = null;

            var token = message.AuthenticationData;

            if (token != null)
            {
                var ticket = this.Authentication.LookupTicket(token);
                if (ticket != null) // no null tickets for non-anonymous..
                {
                    mticket = ticket;
                }
                else
                {
                    throw new ApplicationException("E4767-04: CUBE token not accepted.");
                }
            }
            else
            {
                // Anonymous ticket is not derived for non-session messages.
            }
            return mticket;
        }
        // </service function response handlers>

        //  <status information exchanges with network>
        protected override void OnNodeSetChanged()
        {
            // During Injection any change in the node set triggers another status broadcast, in
            // addition to the timed ones in ProcessTick.
            base.OnNodeSetChanged();
            if (this.State is Injection)
            {
                /// Trigger status send so as to ensure a stable reference state via support confirmation of active nodes.
                ///
                SendStatusBroadcast();
            }
        }

        protected override void OnNodeJoined(TransactContext context)
        {
            base.OnNodeJoined(context);

            // Update the service endpoint list if the index risks being out of date:
            //
            TriggerServiceLookup(true);

            // Once Ready, the joining node gets this node's status directly; in earlier states the
            // Injection broadcasts cover it.
            if (this.State is Ready)
            {
                SendStatusToNode(context.Node);
            }
        }

        protected void SendStatusBroadcast()
        {
            // Skips the local node and any node still awaiting a status reply; an empty selection
            // only produces a warning.
            var consensus = this.Contingent.Nodes.Where(c => !c.IsLocal && !c.IsStatusPending).ToList();

            if (consensus.Any())
            {
                Trace(false, "M4746-57: sending STATUS to " + consensus.Count + " node(s) in state [" + this.State + "] ...");

                foreach (var cmon in consensus)
                {
                    SendStatusToNode(cmon);
                }
            }
            else
            {
                Warning(this.Verbose, "W4058-11: contingent has no available remote nodes.");
            }
        }

        private void SendStatusToNode(IContingentNodeMonitor node)
        {
            var ns = CreateStatusMessage(node, default(DateTime));
            SendToNetwork(ns);
        }

        protected override void SendToNetwork(Message message)
        {
            // OnBeforeSend sees every outgoing message, then it is dispatched without a response
            // handler.
            OnBeforeSend(message);
            Adapter.Dispatch(message, null);
        }

        internal void SendToNetwork(Message message, ResponseHandler responsehandler)
        {
            // Only requests are registered with Requests, before sending so that a fast response
            // can still be matched; for non-request messages the handler argument is ignored.
            if (message.IsRequest)
            {
                this.Requests.RegisterRequest(message, responsehandler);
            }
            SendToNetwork(message);
        }
        // </status information exchanges with network>

        // <states>
        private class SetupDatabase : Setup
        {
            public SetupDatabase()
            {
            }
        }

        private class SetupContingentLookup : Setup
        {
            public SetupContingentLookup()
            {
            }
        }

        private class SetupPublish : Setup
        {
            public SetupPublish()
            {
            }
        }

        private class SetupConnect : Setup
        {
            public SetupConnect()
            {
            }
        }

        /// <summary>
        /// Keeps the exception that caused the failure, set once by ProcessError.
        /// </summary>
        private class Failed : StateBase
        {
            public Exception Error { get; }
            public Failed(Exception error)
            {
                Error = error;
            }
        }
        // </states>

        // <events>
        private class StartEvent : EventBase
        {
            public StartEvent()
            {
            }
        }

        private class DatabaseSetupEvent : EventBase
        {
            public DatabaseSetupEvent()
            {
            }
        }
        private class DatabaseConnectedEvent : EventBase
        {
            public DatabaseConnectedEvent() { }
        }

        /// <summary>
        /// Holds the endpoint list from a successful lookup; ProcessServiceLookupResult binds each
        /// entry.
        /// </summary>
        private class ServiceLookupResultEvent : EventBase
        {
            // variables defined by event:
            public List<ServiceEndpointDescriptor> Endpoints { get; }
            public ServiceLookupResultEvent(List<ServiceEndpointDescriptor> endpoints)
            {
                Endpoints = endpoints;
            }
        }
        private class ServiceLookupUnsuccessfulEvent : EventBase
        {
            public ServiceLookupUnsuccessfulEvent()
            {
            }
        }
        /// <summary>
        /// Built either from a resolver element, with Successful true only for a Successful status
        /// code, or from an exception, in which case SRE is null and Successful is false.
        /// </summary>
        private class ServicePublishResultEvent : EventBase
        {
            // variables associated with event:
            public ServiceResolverElement SRE { get; }
            public bool Successful { get; }
            public Exception Error { get; }

            public ServicePublishResultEvent(ServiceResolverElement sre)
            {
                SRE = sre;
                Successful = SRE.StatusCode == ServiceResolverStatusCode.Successful;
            }
            public ServicePublishResultEvent(Exception ex)
            {
                Error = ex;
            }
        }

        private class ServiceUnavailableEvent : EventBase
        {
            public ServiceUnavailableEvent()
            {
            }
        }

        /// <summary>
        /// Queued from adapter ticks, either by the constructor's subscription or by OnAdapterTick
        /// while Ready.
        /// </summary>
        private class TickEvent : EventBase
        {
            public TickEvent()
            {
            }
        }
        // </events>
    }
}
