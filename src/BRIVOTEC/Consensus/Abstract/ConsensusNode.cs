using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Stateful;
using BRIVOTEC.Consensus.Contingent;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.CongregationStates;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Database.Abstract;
using BRIVOTEC.Consensus.Exceptions;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Consensus.Replication;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Store;
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;

using CertificateStore = BRIVOTEC.Security.CertificateStore;

namespace BRIVOTEC.Consensus.Abstract
{
    /// <summary>
    /// State-machine implementing a CUBE consensus node.
    /// </summary>
    /// <remarks>
    /// <para>This is the root of CUBE's object model.</para>
    /// </remarks>
    public abstract class ConsensusNode
        : StatefulObject,
            IConsensusNode,
            INetworkNode
    {
        /// <summary>
        /// Storage for CUBE certificates.
        /// </summary>
        private readonly Lazy<ICertificateStore> _certificatestore;

        /// <summary>
        /// Global message queue for replication event.
        /// </summary>
        private readonly WaitableEventQueue<ReplicationEvent> _replqueue;

        /// <summary>
        /// Container delay-initialized instance certificate.
        /// </summary>
        private readonly Lazy<Certificate> _instancecert;

        /// <summary>
        /// Globally unique ordinal identifier provided for diagnostics.
        /// </summary>
        private int _sequence;

        /// <summary>
        /// This instance's node-monitor instance.
        /// </summary>
        private readonly Lazy<IContingentNodeMonitor> _self;

        /// <summary>
        /// This/my contingent monitor.
        /// </summary>
        private readonly Lazy<ContingentMonitor> _monitor;

        /// <summary>
        /// Externally extendable ShowIO flag.
        /// </summary>
        private bool _showio;

        /// <summary>
        /// Network address of this node.
        /// </summary>
        public abstract NetworkAddress Address { get; }

        /// <summary>
        /// Name of the contingent this node belongs to.
        /// </summary>
        public abstract string ContingentName { get; }

        /// <summary>
        /// Persistent data access for this node.
        /// </summary>
        public abstract IBRIVOTECDA Database { get; }

        /// <summary>
        /// Key pair used to sign the instance certificate.
        /// </summary>
        protected abstract object InstanceKeyPair { get; }

        /// <summary>
        /// Network name of this node.
        /// </summary>
        public abstract string NetworkName { get; }

        /// <summary>
        /// Security provider used for certificate handling.
        /// </summary>
        protected abstract ISecurityProvider Security { get; }

        /// <summary>
        /// Create a function call context for the specified authorization ticket.
        /// </summary>
        /// <param name="ticket">Authorization ticket, if any.</param>
        /// <returns>Function callback context.</returns>
        protected abstract IFunctionCallContext CreateCallContext(IAuthorizationTicket ticket = null);

        /// <summary>
        /// Send the specified message to the network.
        /// </summary>
        /// <param name="message">Message to send.</param>
        protected abstract void SendToNetwork(BRIVOTEC.Network.Message message);

        /// <summary>
        /// Create a replication context for the specified distributed state.
        /// </summary>
        /// <param name="ds">Distributed state to replicate.</param>
        /// <returns>Replication context.</returns>
        protected abstract IReplicationContext CreateReplicationContext(IDistributedState ds);

        /// <summary>
        /// Certificate store.
        /// </summary>
        public ICertificateStore CS => _certificatestore.Value;

        /// <summary>
        /// Contingent monitor.
        /// </summary>
        public IContingentMonitor Contingent => _monitor.Value;

        /// <summary>
        /// Distributed state cache.
        /// </summary>
        internal DistributedStateCache DSM { get; }

        /// <summary>
        /// Distributed state repository.
        /// </summary>
        public DistributedStateRepository DSR { get; }

        /// <summary>
        /// Indicate if replication is enabled.
        /// </summary>
        public bool EnableReplication => true;

        /// <summary>
        /// Ordinal identifier of this node.
        /// </summary>
        public int ID => _sequence;

        /// <summary>
        /// Indicate if the node is not ready; setting disables the node.
        /// </summary>
        public bool IsDisabled
        {
            get => !(State is Ready);
            set => SetDisabled(value);
        }

        /// <summary>
        /// Indicate if the node is ready.
        /// </summary>
        public bool IsReady => State is Ready;

        /// <summary>
        /// Instance certificate.
        /// </summary>
        public Certificate InstanceCertificate => _instancecert.Value;

        /// <summary>
        /// Subject of the instance certificate.
        /// </summary>
        public Subject InstanceSubject => InstanceCertificate?.Subject;

        /// <summary>
        /// Contingent manifest.
        /// </summary>
        public ContingentManifest Manifest { get; }

        /// <summary>
        /// Public key of this node.
        /// </summary>
        public object PublicKey => InstanceKeyPair;

        /// <summary>
        /// Monitor of consensus keys to refresh.
        /// </summary>
        public IRefreshMonitor RefreshMonitor { get; }

        /// <summary>
        /// Routing vector of this node's urn.
        /// </summary>
        public RoutingVector Routing => Urn.Routing;

        /// <summary>
        /// Contingent routing table.
        /// </summary>
        public IContingentRoutingTable RT { get; }

        /// <summary>
        /// This node's own monitor.
        /// </summary>
        protected IContingentNodeMonitor Self => _self.Value;

        /// <summary>
        /// Data loaded from the persistent store at startup.
        /// </summary>
        protected ConsensusNodeSetupData SetupData { get; private set; }

        /// <summary>
        /// Consensus keys held by this node.
        /// </summary>
        internal Urn Urn { get; }

        /// <summary>
        /// Raised after the node state changed.
        /// </summary>
        public event EventHandler StateChanged;

        /// <summary>
        /// Construct a new consensus-node instance.
        /// </summary>
        public ConsensusNode()
        {
            _sequence = ObjectNumberFactory.GetNextID();
            _instancecert = new Lazy<Certificate>(ValidateInstanceCertificate);
            _certificatestore = new Lazy<ICertificateStore>(ValidateCertificateStore);
            _monitor = new Lazy<ContingentMonitor>(ValidateContingentMonitor);
            _replqueue = new WaitableEventQueue<ReplicationEvent>();
            _self = new Lazy<IContingentNodeMonitor>(ValidateSelf);
            DSR = new DistributedStateRepository(this);
            RefreshMonitor = new RefreshMonitor() { Tag = Tag };
            DSM = new DistributedStateCache(DSR);
            RT = new ContingentRoutingTable() { Tag = Tag };
            Urn = new Urn();
            AddHandler<LoadDatabaseStartEvent>(ProcessLoadDatabaseStart);
            AddHandler<LoadDatabaseCompleteEvent>(ProcessLoadDatabaseComplete);
            AddHandler<ContingentSynchronizedEvent>(ProcessContingentSynchronized);
            AddHandler<NodeSetChangedEvent>(ProcessNodeSetChanged);
            AddHandler<ReplicationEvent>(ProcessReplication);
            AddHandler<ReplicationCompleteEvent>(ProcessReplicationComplete);
        }

        /// <summary>
        /// Generate a tag for this node.
        /// </summary>
        public string Tag => _sequence.ToString();

        /// <summary>
        /// Generate a state-name for thie node.
        /// </summary>
        public string DebugState => State.ToString();

        /// <summary>
        /// Verbose tracing flag.
        /// </summary>
        protected bool Verbose => false;

        /// <summary>
        /// Loading tracing flag.
        /// </summary>
        protected bool ShowLoading => false;

        /// <summary>
        /// Replication tracing flag.
        /// </summary>
        protected bool ShowReplication => ClassTrace.IsTraceEnabled(typeof(ConsensusNodeReplicationTraceFlag));

        /// <summary>
        /// Security tracing flag.
        /// </summary>
        protected bool ShowSecurity => ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusSecurityTraceFlag));

        /// <summary>
        /// Synchronization tracing flag.
        /// </summary>
        protected bool ShowSynchronization => false;

        /// <summary>
        /// Task tracing flag.
        /// </summary>
        protected bool ShowTasks => false;

        /// <summary>
        /// Message i/o tracing flag.
        /// </summary>
        public bool ShowIO
        {
            get => _showio || ClassTrace.IsTraceEnabled(typeof(ConsensusNodeIOTraceFlag));
            set => _showio = value;
        }

        /// <summary>
        /// Service resolver tracing flag.
        /// </summary>
        protected bool ShowServiceResolver => false;

        /// <summary>
        /// State tracing flag.
        /// </summary>
        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(ConsensusNodeStateTraceFlag));

        /// <summary>
        /// Generate a debug formatted string.
        /// </summary>
        /// <returns>Debug formatted string.</returns>
        public override string ToString() => GetType().Name + "(" + _sequence + ")";

        /// <summary>
        /// Trace and send message to logging service if i/o tracing is enabled.
        /// </summary>
        /// <param name="message">Message to trace and/or log.</param>
        /// <param name="sending">Direction of message; send == true.</param>
        /// <param name="tag">Category tag for message header display.</param>
        protected void TraceIO(BRIVOTEC.Network.Message message, bool sending, string tag)
        {
            if (ShowIO)
            {
                // Only inbound messages are traced, and status messages are excluded; the send
                // direction passes here but prints nothing.
                if (!sending)
                {
                    if (!(message is NetworkStatusMessage))
                    {
                        string sign = message.AuthenticationData != null ? "@" : " ";

                        Trace(
                            ShowIO,
                            tag + ": " + (sending ? "<____" : "____>") + " " + sign + " [" + message + "]:",
                            ObjectDebugFormatter.ToDebugString(message)
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Trace to debug trace if enabled then log.
        /// </summary>
        /// <param name="message">Conditionally trace, always send to logger.</param>
        protected void Trace(string message) => Trace(true, message);

        /// <summary>
        /// Pass combined message/data parameters to logger interface.
        /// </summary>
        /// <param name="message">Message string.</param>
        /// <param name="data">Optional data to serialize.</param>
        protected void Highlight(string message, params object[] data)
            => Common.Log.Create(Common.LogSeverity.highlight)
                .WithHeader("[{0,-30}] {1}", this, message)
                .WithData(data)
                .Submit();

        /// <summary>
        /// Trace and log if warning tracing is enabled.
        /// </summary>
        /// <param name="message">Message to trace and/or log.</param>
        protected void ReportUnexpectedMessage(BRIVOTEC.Network.Message message)
        {
            Warning(
                true,
                "W4747-06: message [" + message + "] was unexpected and ignored.",
                Common.Log.GetStackTrace()
            );
        }

        /// <summary>
        /// Store the specified CUBE store if not already created.
        /// </summary>
        /// <returns>Certificate store.</returns>
        private CertificateStore ValidateCertificateStore()
        {
            var result = new CertificateStore() { Tag = Tag };

            result.SubjectChanged += CertificateSubjectChanged;
            
            return result;
        }

        /// <summary>
        /// Store the specified the CONTINGENT contingent object if not already created.
        /// </summary>
        /// <returns>Consensus contingent object.</returns>
        private ContingentMonitor ValidateContingentMonitor()
        {
            var result = new ContingentMonitor(ContingentName, Address) { Tag = Tag };

            // The node-set change is queued as an event, so it is handled in event order instead
            // of inside the monitor's callback.
            result.NodeSetChanged += (sender, args) => QueueEvent<NodeSetChangedEvent>(new NodeSetChangedEvent());

            return result;
        }

        /// <summary>
        /// Create and return self/this instance ID.
        /// </summary>
        /// <returns>self/this instance contingent monitor.</returns>
        private IContingentNodeMonitor ValidateSelf()
        {
            // This runs lazily on first use of Self, and it registers this node's service under
            // the contingent name.
            IContingentNodeMonitor result = Contingent.AcquireMonitor(Address);

            result.RegisterService(ContingentName);

            return result;
        }

        /// <summary>
        /// Create or retrieve the instance certificate.
        /// </summary>
        /// <returns>Instance certificate.</returns>
        private Certificate ValidateInstanceCertificate()
        {
            var instancesubject = Security.CreateSubject(NetworkName, PublicKey);
            var certificate = Security.CreateCertificate(InstanceKeyPair, instancesubject, CertificateDisposition.Active);

            Trace(ShowSecurity, "M4060-02: instance certificate [" + certificate + "] created:", ObjectDebugFormatter.ToDebugString(certificate));

            // The instance certificate is registered on first access, which creates the
            // certificate store if it does not exist yet.
            CS.RegisterCertificate(certificate);

            return certificate;
        }

        /// <summary>
        /// Process incoming messages.
        /// </summary>
        /// <param name="input">Message to be processed.</param>
        /// <returns>Output messages to send.</returns>
        public IEnumerable<BRIVOTEC.Network.Message> Transact(BRIVOTEC.Network.Message input)
        {
            TraceIO(input, false, "M4058-19");

            // Sub-node transactions are used for contingent management
            // and get access to input, node, and output messages.

            IContingentNodeMonitor node = Contingent.AcquireMonitor(input.Sender);

            IContingentAccessTicket ticket = GetMessageTicket(input);
            IEnumerable<BRIVOTEC.Network.Message> output;

            using (var context = new TransactContext(input, node, ticket))
            {
                Transact(context);

                output = context.Output;
            }

            // Pending status is registered only after the whole transaction completes, just before
            // the output is returned.
            foreach (BRIVOTEC.Network.Message message in output)
            {
                OnBeforeSend(message);
            }

            return output;
        }

        /// <summary>
        /// Capture the master list in consensus state and update refresh-monitor.
        /// </summary>
        /// <param name="ds">Receives distributed-state data.</param>
        public void CaptureMasterList(IDistributedState ds)
        {
            if (ds.State is ConsensusStateWithMasterList master)
            {
                InsertUrn(ds.Key);
                RefreshMonitor.Captured(master.ML, ds.LocalScore, master.ML.IndexOf(Address));
            }
            else if (ds.State is Discarded)
            {
                DeleteUrn(ds.Key);
                RefreshMonitor.Discarded(ds.Key);
            }

            DSR.Write(ds);
        }

        /// <summary>
        /// Write and save attachment records.
        /// </summary>
        /// <param name="ds">Receives state-records.</param>
        /// <param name="attachments">State attachments to write to database.</param>
        public IEnumerable<AttachResult> CaptureAttachments(IDistributedState ds, IEnumerable<AttachParameters> attachments)
        {
            IFunctionCallContext context = CreateCallContext();
            IEnumerable<AttachResult> output = DSR.WriteAttachments(ds, context, attachments);

            return output;
        }

        /// <summary>
        /// Read attachment records based on text selection and optional message extensions.
        /// </summary>
        /// <param name="ds">Receives state-records.</param>
        /// <param name="query">Query parameters to apply for extended data responses.</param>
        public IEnumerable<AttachResult> ReadAttachments(IDistributedState ds, QueryParameters query)
        {
            IFunctionCallContext context = CreateCallContext();
            IEnumerable<AttachResult> output = DSR.ReadAttachments(ds, context, query);

            return output;
        }

        /// <summary>
        /// Update the route for the specified remote consensus node.
        /// </summary>
        /// <param name="routing">Remote node routing vector.</param>
        /// <returns>True if the route was updated.</returns>
        public bool UpdateRemoteRoute(NetworkAddress address, RoutingVector routing)
        {
            var result = false;

            if (routing != null)
            {
                // A route is never recorded for this node's own address through this path.
                if (!Address.Equals(address))
                {


                    result = RT.UpdateRoute(address, routing);
                }
            }

            return result;
        }

        /// <summary>
        /// By replicationby a "pull", enlist ourselves in the last known master list and write result to database.
        /// </summary>
        /// <remarks>
        /// This operation must enlist us as a member of congregation (when we accept the enlistment proxy's network address in chain).
        /// </remarks>
        /// <returns>Contingent writer returning description tasks present on exit.</returns>
        public virtual Task<ConsensusReplicationResult> PullReplication(IDistributedState ds)
        {
            if (EnableReplication)
            {
                IReplicationContext replctx = CreateReplicationContext(ds);
                var ev = new ReplicationEvent(ds, false)
                    .WithObserver(new PullReplicationObserver(replctx));

                return QueueEvent(ev).Task;
            }

            Warning(true, "W4756-16: CUBE node PULL replication [" + ds + "] not enabled.");

            return Task.FromResult(new ConsensusReplicationResult());
        }

        /// <summary>
        /// Spray master state to a set of available replica nodes.
        /// Enlist master state to any/each of the master list records.
        /// </summary>
        /// <returns>Contingent reader returning description tasks present on exit.</returns>
        public virtual Task PushReplication(IDistributedState ds)
        {
            if (EnableReplication)
            {
                IReplicationContext replctx = CreateReplicationContext(ds);
                // The first master-list member is skipped, so one push observer is created per
                // remaining member, each seeded with that member's last-modified time. A master
                // list with a single member yields no observers, and the event then starts with an
                // empty set.
                IEnumerable<IReplicationObserver> observers = from m in replctx.MasterList.Members.Skip(1)
                                                              select new PushReplicationObserver(replctx, m, ds.GetLastModified(m));

                var ev = new ReplicationEvent(ds, true)
                    .WithObservers(observers);

                return QueueEvent(ev).Task;
            }

            Warning(true, "W4756-15: CUBE node PUSH replication [" + ds + "] not enabled.");

            return Task.FromResult(new ConsensusReplicationResult());
        }

        /// <summary>
        /// Dispatch received messages against state in context.
        /// </summary>
        /// <param name="context">Transaction context.</param>
        protected virtual void Transact(TransactContext context)
        {
            BRIVOTEC.Network.Message message = context.Input;

            if (message is KeyMessage key)
            {
                ReceiveKeyMessage(context, key);
            }
            else if (message is StatusMessage status)
            {
                Receive_STATUS(context, status);
            }
            else if (message is CertificateMessage cert)
            {
                Receive_CERTIFICATE(context, cert);
            }
            else if (message is SynchronizeMessage sync)
            {
                Receive_SYNCHRONIZE(context, sync);
            }
            else if (message is FailureMessage failure)
            {
                context.Send(DSM.Dispatch(new Report(failure)));
            }
            else if (message == null)
            {
                // No message, no problem; NOP.
            }
            else
            {
                Trace("W3945-03: message [" + message + "] was not accepted.");
            }
        }

        /// <summary>
        /// Return the <see cref="IContingentAccessTicket"/> for the specified transaction request.
        /// </summary>
        /// <param name="request"> Initial transaction request message. </param>
        /// <returns> If successful, return a non-<see langword="default"/>
        /// <see cref="IContingentAccessTicket"/> instance; otherwise, return <see langword="default"/> to indicate
        /// not authorized to access repository content. </returns>
        protected virtual IContingentAccessTicket GetMessageTicket(BRIVOTEC.Network.Message request) => null;

        /// <summary>
        /// Create the default call context including access tickets.
        /// </summary>
        /// <param name="ticket">Function call related ticket.</param>
        /// <returns>Function callback context.</returns>
        protected IFunctionCallContext CreateCallContext(IContingentAccessTicket ticket)
        {
            return CreateCallContext(CreateAuthorizationTicket(ticket));
        }

        /// <summary>
        /// Handle state changes and processing state-change event.
        /// </summary>
        /// <param name="sold">State instance prior to transition.</param>
        /// <param name="snew">State instance after transition.</param>
        protected override void OnStateChanged(StateBase sold, StateBase snew)
        {
            base.OnStateChanged(sold, snew);

            if (StateChanged is EventHandler handler)
            {
                // StateChanged handlers run on a deferred worker, not inside the state transition.
                DeferredCompletionWorker.Instance.QueueWork(() => handler(this, null));
            }
        }

        /// <summary>
        /// Handle state exit event.
        /// </summary>
        /// <param name="sold">State that was exited.</param>
        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);

            if (sold is Ready)
            {
                // Leaving Ready clears synchronization progress so a later Recovery starts from
                // scratch.
                Contingent.ResetSynchronization();
            }
        }

        /// <summary>
        /// Handle state entry.
        /// </summary>
        /// <param name="snew">State being entered.</param>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            // Entering Loading queues the load start, so the database is read by the event loop
            // and not inside the transition.
            if (snew is Loading)
            {
                QueueEvent<LoadDatabaseStartEvent>(new LoadDatabaseStartEvent());
            }
            else if (snew is Ready)
            {
                // Becoming Ready republishes this node's own route using the urn's current routing
                // vector.
                RT.UpdateRoute(Address, Urn.Routing);
                Trace(ShowLoading, "M3960-02: ready " + Urn.Count + " consensus-keys active.");
            }
        }

        /// <summary>
        /// Initiate BlockChainUrn loading from persistent store.
        /// </summary>
        /// <param name="e">Triggering event.</param>
        private void ProcessLoadDatabaseStart(LoadDatabaseStartEvent e)
        {
            try
            {
                if (State is Loading)
                {
                    // The callback inserts each stored key; it throws unless the state is still
                    // Loading.
                    SetupData = Database.LoadNode(Address, LoadConsensusKeyFromDB);

                    Trace(ShowLoading, "M3960-03: found " + Urn.Count + " consensus-keys, last master-timestamp " + SetupData.LastRTS.ToString("O") + ".");

                    QueueEvent<LoadDatabaseCompleteEvent>(new LoadDatabaseCompleteEvent());
                }
                else
                {
                    ReportUnhandledEvent(e);
                }
            }
            catch (Exception fault)
            {
                // Load failures are turned into an ErrorEvent instead of escaping the event
                // handler.
                QueueEvent<ErrorEvent>(new ErrorEvent(fault));
            }
        }

        /// <summary>
        /// We are complete with loading BlockChainUrns count = 0 or load complete.
        /// </summary>
        /// <param name="e">Triggering event.</param>
        private void ProcessLoadDatabaseComplete(LoadDatabaseCompleteEvent e)
        {
            try
            {
                if (State is Loading)
                {
                    // This node's own address key is added last, after the keys loaded from the
                    // database, and it also updates this node's route.
                    InsertUrn(ConsensusKeyFactory.FromNetworkAddress(Address));

                    RefreshMonitor.LoadingCompleted(Address, Routing);

                    OnLoadingCompleted();
                }
                else
                {
                    ReportUnhandledEvent(e);
                }
            }
            catch (Exception fault)
            {
                QueueEvent<ErrorEvent>(new ErrorEvent(fault));
            }
        }

        /// <summary>
        /// Respond to change of relative node disposition (if any).
        /// </summary>
        /// <param name="e">Triggering event object.</param>
        private void ProcessNodeSetChanged(NodeSetChangedEvent e)
        {
            OnNodeSetChanged();
        }

        /// <summary>
        /// Track when there are no nodes pending or needing synchronization.
        /// </summary>
        /// <param name="e">Triggering event object.</param>
        private void ProcessContingentSynchronized(ContingentSynchronizedEvent e)
        {
            if (State is Recovery)
            {
                SetState(new Ready());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Two phase replication processing, (1) enqueue event and (2) flush queue looking
        /// for a ready node to submit replication requests.
        /// </summary>
        /// <param name="e">Triggering event object.</param>
        private void ProcessReplication(ReplicationEvent e)
        {
            bool pending = false;
            Exception error = null;

            try
            {
                // The event is queued before the flush, so the flush may start an earlier queued
                // event rather than this one.
                _replqueue.Enqueue(e);
                ReplicationFlush();

                pending = true;
            }
            catch (Exception fault)
            {
                error = fault;
            }

            // The event is completed here only when enqueue or flush threw. Otherwise it stays
            // pending until its observers finish.
            if (!pending)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// Handle completion of a replication task; removal from state-indexed list
        /// and remove from notified set.
        /// </summary>
        /// <param name="e">Triggering event object.</param>
        private void ProcessReplicationComplete(ReplicationCompleteEvent e)
        {
            // Completion handling must come before the flush so that the next queued event is
            // started only after this one is reported.
            ReplicationComplete(e.Trigger, e.Error);
            ReplicationFlush();
        }

        /// <summary>
        /// Add the specified consensus-key to this node's urn.
        /// </summary>
        /// <param name="key">Key to add.</param>
        private void InsertUrn(ConsensusKey key)
        {
            // The route is refreshed only when the urn actually changed.
            if (Urn.Insert(key))
            {
                RT.UpdateRoute(Address, Urn.Routing);
            }
        }

        /// <summary>
        /// S4755-01.
        /// Remove the specified consensus-key from this node's urn.
        /// </summary>
        /// <param name="key">Key to remove.</param>
        private void DeleteUrn(ConsensusKey key)
        {
            if (Urn.Delete(key))
            {
                RT.UpdateRoute(Address, Urn.Routing);
            }
        }

        /// <summary>
        /// Derived classes should override to add functionality.
        /// </summary>
        protected virtual void OnLoadingCompleted() => SetState(new Injection());

        /// <summary>
        /// Load data to system memory from underlying persistent datastore.
        /// </summary>
        /// <param name="masterdata">Data to load.</param>
        private void LoadConsensusKeyFromDB(ConsensusKeySetupData masterdata)
        {
            if (State is Loading)
            {
                if (Urn.Insert(masterdata.Key))
                {
                    RefreshMonitor.Detected(masterdata);
                }
            }
            else
            {
                throw new InvalidOperationException("E3957-02: loading not allowed in state [" + State + "].");
            }
        }

        /// <summary>
        /// Handle receipt of status message.
        /// </summary>
        /// <param name="context">Message/state transaction context.</param>
        /// <param name="status">Status message to be received.</param>
        private void Receive_STATUS(TransactContext context, StatusMessage status)
        {
            // The intent is a bit set, so one status message can carry injection, recovery and
            // meshing together. Each flag is tested on its own.
            bool injection = (status.Intent & StatusIntent.Injection) != 0,
                recovery = (status.Intent & StatusIntent.Recovery) != 0,
                meshing = (status.Intent & StatusIntent.Meshing) != 0;

            //  Injection, i.e. first contact (1st of 4 steps):
            //      1. Request; remote sends it's public key.
            //      2. Response: send my public key.
            //      3. Repeat; remote sends congregation signature request to master list.
            //      4. Response: send my signing authority.

            if (!injection && status.Certificate != null)
            {
                ImportCertificate(status.Certificate);
            }

            if (status.OtherCertificates != null)
            {
                foreach (Certificate certificate in status.OtherCertificates)
                {
                    ImportCertificate(certificate);
                }
            }

            //  Detect node injection intent.

            if (injection)
            {
                Receive_INJECTION(context, status);
            }

            //  Detect node recovery intent.

            if (recovery)
            {
                Receive_RECOVERY(context, status);
            }

            //  Update outbound routing entry.

            UpdateRemoteRoute(status.Sender, status.Routing);

            // A status with no intent from a node that is neither a member nor service-assigned is
            // treated as a new peer joining.
            if (!context.Node.IsMember && !context.Node.IsServiceAssigned && status.Intent == StatusIntent.None)
            {
                OnNodeJoined(context);
            }
        }

        /// <summary>
        /// On node joined.
        /// </summary>
        /// <param name="context">Message/state transaction context.</param>
        protected virtual void OnNodeJoined(TransactContext context)
        {

        }

        /// <summary>
        /// Forced status intent handling.
        /// </summary>
        /// <param name="message">Message to be sent.</param>
        protected virtual void OnBeforeSend(BRIVOTEC.Network.Message message)
        {
            // Only status messages that carry an intent are recorded as pending on the recipient's
            // monitor, so a later CERTIFICATE or SYNCHRONIZE reply can be matched by
            // ClearPending_STATUS.
            if (message is StatusMessage status &&
                status.Intent != StatusIntent.None &&
                Contingent.AcquireMonitor(message.Recipient) is
                    IContingentNodeMonitor node &&
                node != null)
            {
                node.SetStatusPending(status);
            }

            TraceIO(message, true, "M4058-20");
        }

        /// <summary>
        /// Set the disable state if appropriate.
        /// </summary>
        /// <param name="isdisabled">Flag indicating disable or enable.</param>
        /// <exception cref="NotImplementedException"></exception>
        private void SetDisabled(bool isdisabled)
        {
            // Only Ready can be disabled, and re-enabling from Disabled throws. Requests in other
            // states are ignored.
            if (State is Ready)
            {
                if (isdisabled)
                {
                    SetState(new Disabled());
                }
            }
            else if (State is Disabled)
            {
                if (!isdisabled)
                {
                    throw new NotImplementedException("E4069-12: TODO: reenable node.");
                }
            }
        }

        /// <summary>
        /// Respond to a change of the contingent node set.
        /// </summary>
        protected virtual void OnNodeSetChanged()
        {
        }

        /// <summary>
        /// Create a status message in response to a status request.
        /// </summary>
        /// <param name="node">Recipient master list record.</param>
        /// <returns>Created message object.</returns>
        protected StatusMessage CreateStatusMessageBare(IContingentNodeMonitor node)
        {
            var status = new StatusMessage();

            status.Timestamp = TimestampFactory.GetNextTimestamp();
            status.Recipient = node?.Address;
            status.Sender = Address;

            return status;
        }

        /// <summary>
        /// Create a status message in response to a status request.
        /// </summary>
        /// <param name="node">Recipient master list record.</param>
        /// <returns>Created message object.</returns>
        protected StatusMessage CreateStatusMessage(IContingentNodeMonitor node, DateTime lastrts = default(DateTime))
        {
            var status = CreateStatusMessageBare(node);

            if (State is Setup || State is Injection)
            {
                status.Intent = StatusIntent.Injection;
                status.Certificate = InstanceCertificate;
            }
            else if (State is Recovery || State is Ready)
            {
                if (node.IsMember)
                {
                    status.Intent = StatusIntent.None;
                    status.Routing = Urn.Routing;
                }
                else
                {
                    status.Intent = StatusIntent.Injection;
                    status.Certificate = InstanceCertificate;
                }
            }
            else
            {
                status.Intent = StatusIntent.None;
            }

            return status;
        }

        /// <summary>
        /// Validate and then register the specified certificate.
        /// </summary>
        /// <param name="certificate">Certificate to import.</param>
        /// <returns>True if the certificate was register in CS.</returns>
        /// <exception cref="BadCertificateException"></exception>
        private bool ImportCertificate(Certificate certificate)
        {
            var result = false;
            CertificateValidationResult validate;

            // Anything other than accepted throws, and the caller's handling decides whether that
            // becomes a failure report.
            if ((validate = Security.ValidateCertificate(certificate)) != CertificateValidationResult.accepted)
            {
                throw new BadCertificateException(
                    "E4068-13: certificate [" + certificate + "] was not accepted (" + validate + ")."
                );
            }

            // RegisterCertificate may return false, in which case the import is not traced.
            result = CS.RegisterCertificate(certificate);

            if (result)
            {
                Trace(ShowSecurity, "M4747-08: certificate [" + certificate.Subject + "] import:", ObjectDebugFormatter.ToDebugString(certificate));
            }

            return result;
        }

        /// <summary>
        /// Issue signing authority.
        /// </summary>
        /// <param name="subject">Contingent peer subject.</param>
        /// <returns>Certificate.</returns>
        private Certificate IssueCertificate(Subject subject, CertificateDisposition disposition = CertificateDisposition.Active)
        {
            Certificate result = CS.LookupCertificate(subject, InstanceSubject);

            if (result == null || result.Disposition != disposition)
            {
                Certificate certificate = Security.CreateCertificate(InstanceKeyPair, subject, disposition);

                CUBESecurityMonitor.Report(SecurityEventCode.NodeContingentCertIssued, certificate, this);

                CS.RegisterCertificate(certificate);

                result = certificate;
            }

            return result;
        }

        /// <summary>
        /// Handle subject-change event and update contingent record.
        /// </summary>
        /// <param name="sender">Event origin.</param>
        /// <param name="args">Event arguments.</param>
        private void CertificateSubjectChanged(object sender, CertificateStoreEventArgs args)
        {
            Contingent.Populate(args.Status);
            Contingent.Revalidate(CS); // Robustness.
        }

        /// <summary>
        /// Issue new signing authority, from update-injection state.
        /// </summary>
        private void IssuePeerCertificates()
        {
            foreach (IContingentNodeMonitor node in Contingent.Nodes.Where(n => n.IsMember))
            {
                IssueCertificate(node.Subject);
            }
        }

        /// <summary>
        /// Grant and issue contingent membership to sender.
        /// </summary>
        /// <param name="context"> Message/state transaction context. </param>
        /// <param name="status"> Injection request message/state to be accepted. </param>
        private void Receive_INJECTION(TransactContext context, StatusMessage status)
        {
            BRIVOTEC.Network.Message output;
            IContingentNodeMonitor node = context.Node;

            try
            {
                // Injection without a certificate is turned into a CertificateRejected failure
                // report, the same as a certificate that fails validation.
                if (status.Certificate is Certificate certificate)
                {
                    ImportCertificate(certificate);

                    output = AcceptInjection(node, status);
                }
                else
                {
                    throw new ArgumentException("E3956-13: injection certificate required.");
                }
            }
            catch (Exception fault)
            {
                fault = fault.PruneToSignificant();

                Warning(true, "W4745-02: injection requestion failed:", fault);

                output = MessageFactory.CreateFailureReport(
                    this,
                    status.Sender,
                    FailureReasonCode.CertificateRejected,
                    fault.Message
                );
            }

            context.Send(output);
        }

        /// <summary>
        /// Process contingent injection.
        /// </summary>
        /// <param name="node">Injection requester.</param>
        /// <param name="status">Injection status/request.</param>
        /// <returns>Return <see cref="CertificateMessage"/> message to send to node.</returns>
        private CertificateMessage AcceptInjection(IContingentNodeMonitor node, StatusMessage status)
        {
            CertificateMessage output;
            Subject subject = node.Subject;
            var certificates = new List<Certificate>();
            // An existing certificate is reused unless it is missing or has a different
            // disposition; only in that case is a new one signed and registered.
            Certificate certificate = IssueCertificate(subject, CertificateDisposition.Active);

            certificates.Add(certificate);

            //  Peer-certificate exchange.
            //      1. My Certificate.
            //      2. Requester Certificate.
            //      3. Extended Peer Certificates for both nodes.

            certificates.Add(CS.LookupSubjectCertificate(InstanceSubject));
            // The reply carries the issued certificate, this node's own subject certificate and
            // all peer certificates signed for this instance.
            certificates.AddRange(CS.GetPeerCertificates(InstanceSubject));

            output = new CertificateMessage
            {
                RequestTimestamp = status.Timestamp,
                Recipient = node.Address,
                Sender = Address,
                Certificates = certificates.ToArray()
            };

            Trace(
                ShowSecurity,
                "M4061-02: CUBE consensus NODE certificate for [" + subject + "] signer [" + InstanceSubject + "] created:",
                ObjectDebugFormatter.ToDebugString(output)
            );

            return output;
        }

        /// <summary>
        /// Handle contingent peer certificate message.
        /// </summary>
        /// <param name="context">Message/state transaction context.</param>
        /// <param name="message">Message to receive.</param>
        private void Receive_CERTIFICATE(TransactContext context, CertificateMessage message)
        {
            IContingentNodeMonitor node = context.Node;

            // Certificate messages are accepted only as a reply to a status sent by this node;
            // anything else is reported as unexpected.
            if (node.ClearPending_STATUS(message))
            {
                // A missing certificate array is treated as empty.
                foreach (Certificate certificate in message.Certificates ?? new Certificate[0])
                {
                    ImportCertificate(Security.LoadCertificate(certificate));
                }

                // Certificates are issued only after every outstanding status exchange has been
                // answered. Revalidation runs both before and after issuing, so the issued
                // certificates are reflected in the contingent.
                if (!Contingent.IsStatusPending)
                {
                    Contingent.Revalidate(CS);
                    IssuePeerCertificates();
                    Contingent.Revalidate(CS);

                    // Injection ends and Recovery starts only once this node's own monitor reports
                    // membership. Otherwise the node remains in Injection.
                    if (State is Injection)
                    {
                        Trace(ShowState, "M4749-08: CUBE node " + Address + " contingent INJECTION completed ...");

                        //  Finish off injection state after delivering final requested certificates;
                        //  send final certificate message, moving to recovery state.

                        if (Self.IsMember)
                        {
                            SetState(new Recovery());
                        }
                    }
                }

                //  Recovery initiation (routes from contingent BEST viewpoint).

                if (State is Recovery || State is Ready)
                {
                    // Recovery is started for the Ready state as well, so newly admitted peers are
                    // still synchronized with after the node is ready.
                    RecoveryInitiate(context);
                }
            }
            else
            {
                ReportUnexpectedMessage(message);
            }
        }

        /// <summary>
        /// Send mesh change status messages to peers.
        /// </summary>
        /// <param name="context">Message/state transaction context.</param>
        protected void RecoveryInitiate(TransactContext context)
        {
            // The selection is materialized so the set of nodes is fixed before
            // StartSynchronization changes their state.
            IEnumerable<IContingentNodeMonitor> nodes = Contingent.Nodes.Where(n => n.ShouldSynchronizationBeStarted()).ToArray();
            DateTime lastrts = SetupData.LastRTS;

            // Select is lazy. The lambda, including StartSynchronization, runs only when
            // context.Send enumerates the output through AddRange.
            IEnumerable<BRIVOTEC.Network.Message> output = nodes.Select(node =>
            {
                node.StartSynchronization(lastrts);

                StatusMessage status = CreateStatusMessageBare(node);

                status.Intent = StatusIntent.Recovery;
                status.LastRTS = lastrts;
                status.Certificate = CS.LookupSubjectCertificate(InstanceSubject);
                // Recovery and Meshing are combined, which makes the peer include its certificate
                // in the SYNCHRONIZE response.
                status.Intent |= StatusIntent.Meshing;
                status.OtherCertificates = CS.GetPeerCertificates(InstanceSubject);

                Trace(ShowSynchronization, "SSSSS start " + node.Address + " after " + lastrts.ToString("O"));

                return status;
            });

            context.Send(output);
        }

        /// <summary>
        /// Validate synchronization data.
        /// </summary>
        /// <param name="message">Message to be validated.</param>
        /// <returns>Immutable validated data.</returns>
        private SynchronizationData ValidateSynchronization(SynchronizeMessage message)
        {
            var data = new SynchronizationData
            {
                LastTimestamp = message.Last,
                LostConsensusKeys = message.Lost ?? new ConsensusKey[0]
            };

            return data;
        }

        /// <summary>
        /// Apply synchronization data.
        /// </summary>
        /// <param name="node">Node the data was received from.</param>
        /// <param name="data">Synchronization data to apply.</param>
        private void ApplySynchronization(IContingentNodeMonitor node, SynchronizationData data)
        {
            var counter = 0;

            node.SetLastRTS(data);

            foreach (ConsensusKey key in data.LostConsensusKeys)
            {
                // Only keys actually present in the urn are counted and removed from the
                // repository and the refresh monitor; duplicates and unknown keys are skipped.
                if (Urn.Delete(key))
                {
                    DSR.Loose(key);

                    RefreshMonitor.Lost(key);

                    counter++;
                }
            }

            // This reports the count of removed keys against the number received.
            Trace(ShowSynchronization, "SSSSS apply " + counter + " of " + data.LostConsensusKeys.Length + " from " + node.Address + ", now " + Urn.Count + " keys in urn.");
        }

        /// <summary>
        /// Handle contingent recovery message.
        /// </summary>
        /// <param name="context">Message/state transaction context.</param>
        /// <param name="message">Message to process.</param>
        private void Receive_RECOVERY(TransactContext context, StatusMessage message)
        {
            IContingentNodeMonitor node = context.Node;
            // The database computes which keys were lost since the requester's last
            // master-timestamp. These are returned together with the newest timestamp.
            SynchronizationData sync = Database.Synchronize(Address, node.Address, message.LastRTS);
            var response = new SynchronizeMessage
            {
                RequestTimestamp = message.Timestamp,
                Recipient = node.Address,
                Sender = Address,
                Last = sync.LastTimestamp,
                Lost = sync.LostConsensusKeys
            };

            if ((message.Intent & StatusIntent.Meshing) != 0)
            {
                response.Certificate = CS.LookupSubjectCertificate(InstanceSubject);
            }

            response.Routing = Routing;

            context.Send(response);
        }

        /// <summary>
        /// Handle contingent synchronize message.
        /// </summary>
        /// <param name="context">Message/state transaction context.</param>
        /// <param name="message">Message to receive.</param>
        private void Receive_SYNCHRONIZE(TransactContext context, SynchronizeMessage message)
        {
            StatusMessage status = null;
            IContingentNodeMonitor node = context.Node;

            // Synchronize replies are processed only if they answer a pending status. Otherwise
            // they are reported as unexpected.
            if (node.ClearPending_STATUS(message))
            {
                if (State is Recovery recovery)
                {
                    if (message.Certificate is Certificate cert)
                    {
                        ImportCertificate(cert);
                    }
                
                    SynchronizationData data = ValidateSynchronization(message);

                    // ValidateSynchronization always returns an object, so the else branch is
                    // never reached.
                    if (data != null)
                    {
                        //  Update last-master-timestamp.
                        //  Update node RT and UpdateBlockChainUrns.

                        ApplySynchronization(node, data);
                    }
                    else
                    {
                        Warning(true, "W4747-05: synchronization data missing or invalid.");
                    }

                    //  Update outbound routing entry.

                    UpdateRemoteRoute(message.Sender, message.Routing);

                    // Once the whole contingent is synchronized, ContingentSynchronizedEvent moves
                    // the node from Recovery to Ready. Otherwise, if no exchange is outstanding,
                    // another recovery round is started.
                    if (Contingent.IsSynchronized)
                    {
                        QueueEvent(new ContingentSynchronizedEvent());
                    }
                    else if (!Contingent.IsStatusPending)
                    {
                        RecoveryInitiate(context);
                    }

                    switch (node.Synchronization)
                    {
                        case SynchronizationState.Completed:
                            status = CreateStatusMessageBare(node);
                            status.Routing = Routing;
                            break;
                        case SynchronizationState.Pending:
                            Trace(ShowSynchronization, "SSSSS continue " + node.Address + " after " + node.LastRTS.ToString("O"));
                            status = CreateStatusMessageBare(node);
                            status.Intent = StatusIntent.Recovery;
                            // The follow-up request never asks from earlier than the loaded
                            // master-timestamp. With a node LastRTS of 09:00 and a loaded value of
                            // 10:00, it asks from 10:00.
                            status.LastRTS = ComputeLastRTS(node.LastRTS);
                            break;
                        default:
                            Warning(true, "W4069-13: message [" + message + "] was not replied.");
                            break;
                    }
                }
                else if (State is Ready)
                {
                    //  Robustness for restart of master in response to an old initial synchronization request.

                    status = CreateStatusMessageBare(node);
                    status.Routing = Routing;
                }
                else
                {
                    Warning(true, "W4770-14: @Receive_SYNCHRONIZE not in state [" + State + "].");
                    ReportUnexpectedMessage(message);
                }
            }
            else
            {
                ReportUnexpectedMessage(message);
            }

            if (status != null)
            {
                context.Send(status);
            }
        }

        /// <summary>
        /// Handle/receive key-based messages.
        /// </summary>
        /// <param name="context">Transaction context.</param>
        /// <param name="message">State receiving message to process.</param>
        private void ReceiveKeyMessage(TransactContext context, KeyMessage message)
        {
            // The key is required before any state is acquired; a null key throws
            // ArgumentException out of Transact.
            CheckArgument(message.Key != null, "E4082-01: message [" + message + "] consensus-key required.");






            // When the node is not Ready, key messages are answered with a NodeUnavailable failure
            // report instead of being processed.
            if (State is Ready)
            {
                IDistributedState ds = DSM.Acquire(message.Key);

                try
                {
                    // Release runs in finally, so messages produced by the state are sent even
                    // when handling throws.
                    ds.Acquire();

                    //  Inserts,
                    //  Congregations,
                    //  Masters data,
                    //  Queries and queryresponse,
                    //  To consensus master elements.

                    if (message is InsertRequest insert)
                    {
                        ds.ReceiveInsert(insert);
                    }
                    else if (message is CongregateMessage congregate)
                    {
                        ds.ReceiveCongregate(congregate);
                    }
                    else if (message is MasterMessage master)
                    {
                        Receive_MASTER(context, ds, master);
                    }
                    else if (message is QueryMessage query)
                    {
                        Receive_QUERY(context, ds, query);
                    }
                    else if (message is AttachMessage attach)
                    {
                        Receive_ATTACH(context, ds, attach);
                    }
                    else
                    {
                        throw new InvalidOperationException("E3964-05: message [" + message + "] unexpected.");
                    }
                }
                finally
                {
                    context.Send(ds.Release());
                }
            }
            else
            {
                Trace("W3954-01: CUBE consensus node is not ready, message [" + message + "] rejected.");

                context.Send(MessageFactory.CreateFailureReport(
                    this,
                    message.Sender,
                    FailureReasonCode.NodeUnavailable,
                    "E3948-06: CUBE node " + Address + " is not ready."
                ));
            }
        }

        /// <summary>
        /// Handle master contingent bus messages within a distributed state.
        /// </summary>
        /// <param name="context">Message/state transaction context.</param>
        /// <param name="ds">Receives the request.</param>
        /// <param name="master">Master message.</param>
        private void Receive_MASTER(TransactContext context, IDistributedState ds, MasterMessage master)
        {
            ds.ReceiveMaster(master);
        }

        /// <summary>
        /// Handle query contingent bus messages within a distributed state.
        /// </summary>
        /// <param name="context">Message/state transaction context.</param>
        /// <param name="ds">Receives the request.</param>
        /// <param name="request">Query request message.</param>
        private void Receive_QUERY(TransactContext context, IDistributedState ds, QueryMessage request)
        {
            QueryParameters parameters = request.Parameters;
            IFunctionCallContext callcontext = CreateCallContext(context.Ticket);
            IEnumerable<AttachResult> attachments = DSR.ReadAttachments(ds, callcontext, parameters);
            QueryMessage response = MessageFactory.CreateQueryResponse(request, attachments);

            context.Send(response);
        }

        /// <summary>
        /// Handle attachment message within a distributed state data.
        /// </summary>
        /// <param name="context">Current state transaction.</param>
        /// <param name="ds">Distributed state object.</param>
        /// <param name="request">Attach request message to process.</param>
        /// <exception cref="BRIVOTEC.Diagnostics.VerificationException"></exception>
        private void Receive_ATTACH(TransactContext context, IDistributedState ds, AttachMessage request)
        {
            // Attachments are accepted only when this distributed state is in Master; any other
            // state throws a VerificationException.
            if (ds.State is Master == false)
            {
                throw new BRIVOTEC.Diagnostics.VerificationException("E4081-10: CUBE message ATTACH was not accepted in [" + ds.State + "] state.");
            }

            var response = new AttachMessage
            {
                RequestTimestamp = request.Timestamp,
                Recipient = request.Sender,
                Sender = request.Recipient,
                Key = ds.Key
            };

            IFunctionCallContext functioncontext = CreateCallContext(context.Ticket);

            response.Results = DSR.WriteAttachments(ds, functioncontext, request.Radicals).ToList();

            //  Update master record's last-modified and possibly enlist new attachment in database.

            DateTime modified = response.Results.Select(e => e.UpdateTime).Max();

            ds.UpdateLastModifiedAttachment(modified);

            // Push is queued as an event and not awaited, so the response is sent before
            // replication finishes.
            PushReplication(ds);

            //  Send response.

            context.Send(response);
        }

        /// <summary>
        /// Signal that an observer has started pull or push replication.
        /// </summary>
        /// <param name="observer">Observer being started.</param>
        protected virtual void OnObserverStart(IReplicationObserver observer) { }

        /// <summary>
        /// Signal that the observer is complete and record any results.
        /// </summary>
        /// <param name="observer">Observer that completed.</param>
        protected virtual void OnObserverComplete(IReplicationObserver observer) { }

        /// <summary>
        /// Replication has started, execute an operation may begin scheduling observer objects.
        /// </summary>
        /// <param name="e">Event complete.</param>
        /// <returns>Task for monitoring complter status.</returns>
        private async Task<ConsensusReplicationResult> ReplicationStart(ReplicationEvent e)
        {
            Trace(ShowReplication, "M4755-53: CUBE replication " + (e.Push ? "PUSH" : "PULL") + " start ...");

            foreach (IReplicationObserver obs in e.Observers)
            {
                OnObserverStart(obs);
            }

            // All observers run concurrently, and WhenAll faults if any one of them faults. An
            // empty observer set completes at once with an empty array.
            ConsensusReplicationResult[] results = await Task.WhenAll(e.Observers.Select(o => o.Start()));
            ConsensusReplicationResult result = ReplicationResultsAggregate(results);

            return result;
        }

        /// <summary>
        /// Replication results aggregation.
        /// </summary>
        /// <param name="results">Results to evaluate and aggregate, at least a aggregate with zeroes.</param>
        /// <returns>Return the aggregated result.</returns>
        private ConsensusReplicationResult ReplicationResultsAggregate(ConsensusReplicationResult[] results)
        {
            // Only the first observer's result is kept and the others are ignored. With no
            // observers the result is a fresh ConsensusReplicationResult, which is what an
            // observer-less push produces.
            return results.FirstOrDefault() ?? new ConsensusReplicationResult();
        }

        /// <summary>
        /// Continue handling replication event.
        /// </summary>
        /// <param name="e">Replication event/trigger.</param>
        /// <param name="t">Start observers to complete.</param>
        private void ReplicationEnd(ReplicationEvent e, Task<ConsensusReplicationResult> t)
        {
            Exception error = null;
            ConsensusReplicationResult output = null;

            // Only a faulted task carries an Exception. Reading Result on a faulted task would
            // throw, so the two cases are kept apart.
            if (t.Exception is Exception fault)
            {
                error = fault;
            }
            else
            {
                output = t.Result;
            }

            QueueEvent(new ReplicationCompleteEvent(e, output, error));
        }

        /// <summary>
        /// Handle replication complete event to be queue and analyze top quiescent master nodes.
        /// </summary>
        /// <param name="e">Replication event/trigger.</param>
        /// <param name="error">Processor complete return status.</param>
        private void ReplicationComplete(ReplicationEvent e, Exception error)
        {
            if (error != null)
            {
                error = error.PruneToSignificant();

                Warning(
                    true,
                    "M4755-03: CUBE replication " + (e.Push ? "PUSH" : "PULL") + " failed: " + error.Message,
                    error
                );
            }
            else
            {
                // e.Result is set only on success. This branch runs only when error is null, which
                // corresponds to a non-faulted task.
                Trace(Verbose, "W4755-04: CUBE replication [" + e.ML + "] completed " + e.Result.NumberOfRecords + " record(s):", ObjectDebugFormatter.ToDebugString(e.Result));
            }

            // the task PullReplication and PushReplication hand out ends with its observers
            e.Complete(error);
        }

        /// <summary>
        /// Start the next item queued for sending.
        /// </summary>
        private void ReplicationFlush()
        {
            // Each call starts at most one queued event. Draining continues because every
            // ReplicationComplete handling calls this again.
            if (0 < _replqueue.Count)
            {
                ReplicationEvent e = _replqueue.Dequeue();

                try
                {
                    // The continuation runs outside the state machine's event handling. It reports
                    // back only by queueing a ReplicationCompleteEvent, so completion is handled
                    // as a normal event.
                    ReplicationStart(e)
                        .ContinueWith(t => ReplicationEnd(e, t));
                }
                catch (Exception fault)
                {
                    // Covers exceptions thrown synchronously before the returned task exists, so
                    // the event still gets a completion and the queue keeps draining.
                    QueueEvent(new ReplicationCompleteEvent(e, null, fault));
                }
            }
        }

        /// <summary>
        /// Create an authorization ticket to use when calling functions within the Repository Manager.
        /// </summary>
        /// <param name="ticket">A <see cref="IContingentAccessTicket"/> instance that enables access to repository content.</param>
        /// <returns> Returns an <see cref="IAuthorizationTicket"/> to be used with <see cref="IFunctionCallContext"/>
        /// context when making calls into the Repository Manager. </returns>
        protected IAuthorizationTicket CreateAuthorizationTicket(IContingentAccessTicket ticket)
        {
            var result = new AuthorizationTicket();

            // Without a ticket the call runs as anonymous and only the user name is set.
            if (ticket != null)
            {
                result.UserName = ticket.UserName;
                result.AuthenticationMethod = "access-ticket";
                result.KeyIdentifier = ticket.UserKey.KeyIdentifier;
                result.Origin = ToString();
                result.SessionIdentifier = "R4767-07:TODO:session-id";
            }
            else
            {
                result.UserName = "anonymous";
            }

            return result;
        }

        /// <summary>
        /// Trigger out-of-sequence balancing activities.
        /// </summary>
        private void BalancingTrigger()
        {
            // Each key due for refresh is sent to the network as an insert request addressed from
            // this node.
            IEnumerable<ConsensusKey> keys = RefreshMonitor.GetNextConsensusKeysToRefresh();

            foreach (ConsensusKey key in keys)
            {
                Trace(ShowTasks, "M3961-04: trigger refresh insert " + key + " ...");

                BRIVOTEC.Network.Message insert = MessageFactory.CreateInsertRequest(this, key, Address);

                SendToNetwork(insert);
            }
        }

        /// <summary>
        /// Reduce objects and spread work between constituents.
        /// </summary>
        public void PerformTasks()
        {
            //  Reduce objects and spread work between constituents.

            DSM.PerformTasks();

            // Trigger out-of-sequence balancing activities.

            BalancingTrigger();
        }

        /// <summary>
        /// Check point check.
        /// </summary>
        /// <param name="condition"><see langword="true"/> if the check point was passed; otherwise <see langwork="false"/>.</param>
        /// <param name="message">Error message for diagnostics if the check point failed.</param>
        /// <exception cref="ArgumentException"> When <paramref name="condition"/> is <see langword="false"/>.</exception>
        protected void CheckArgument(bool condition, string message)
        {
            if (!condition)
            {
                message = message ?? "E4082-02: argument check failed.";

                throw new ArgumentException(message);
            }
        }

        /// <summary>
        /// Return the later of the specified timestamp and the loaded last master-timestamp.
        /// </summary>
        /// <param name="lastrts">Timestamp to compare.</param>
        /// <returns>The later timestamp.</returns>
        private DateTime ComputeLastRTS(DateTime lastrts) => (lastrts < SetupData.LastRTS) ? SetupData.LastRTS : lastrts;

        /// <summary>
        /// Store internal base class state information.
        /// </summary>
        protected abstract class NodeState : StateBase
        {
            /// <summary>
            /// Collect state start-time to handle timeouts.
            /// </summary>
            public DateTime TimeEntered { get; set; }

            /// <summary>
            /// Initialize base class state.
            /// </summary>
            public NodeState()
            {
                TimeEntered = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Initial node state, provided for synchronizing node state.
        /// </summary>
        protected abstract class Setup : NodeState { }

        /// <summary>
        /// Promoteable node state, for synchronizing node state.
        /// </summary>
        protected class Inactive : NodeState { }

        /// <summary>
        /// Initial node state, preparing to start contingent interrogation.
        /// </summary>
        protected class Loading : NodeState { }

        /// <summary>
        /// First phase of contigent exchange.
        /// </summary>
        protected class Injection : NodeState { }

        /// <summary>
        /// Synchronize with contingent peers upon entry.
        /// </summary>
        protected class Recovery : NodeState { }

        /// <summary>
        /// In master congregation slot, available and synchronized for congregation.
        /// (Never active prior to all previous states.).
        /// </summary>
        protected class Ready : NodeState { }

        /// <summary>
        /// In master congregation slot, administratively disabled (e.g. for debug & test).
        /// </summary>
        protected class Disabled : NodeState { }

        /// <summary>
        /// Initial node state, provided for synchronizing node state.
        /// </summary>
        protected class LoadDatabaseStartEvent : EventBase { }

        /// <summary>
        /// Initial node state, provided for synchronizing node state.
        /// </summary>
        protected class LoadDatabaseCompleteEvent : EventBase { }

        /// <summary>
        /// Track when there are no nodes pending or needing synchronization.
        /// </summary>
        protected class ContingentSynchronizedEvent : EventBase { }

        /// <summary>
        /// Respond to contingent changes.
        /// </summary>
        protected class NodeSetChangedEvent : EventBase { }

        /// <summary>
        /// Replication of updated or new records indexed by consensus key BlockChainUrn.
        /// </summary>
        protected class ReplicationEvent : WaitableEventTaskBase<ConsensusReplicationResult>
        {
            /// <summary>
            /// Network address identified as source/target for (pull-replication/push-replication) event operation.
            /// The node's own network address is excluded from this lisct.
            /// </summary>
            public NetworkAddress[] AddressList { get; }

            /// <summary>
            /// Last modified master-timestamp from master.
            /// </summary>
            public DateTime LastModifiedMaster { get; }

            /// <summary>
            /// Masterlist received from master.
            /// </summary>
            public MasterList ML { get; }

            /// <summary>
            /// Set of observers that have been created for this event.
            /// </summary>
            /// <remarks>
            /// <para>Pull-replication events contain only one observer.</para>
            /// </remarks>
            public HashSet<IReplicationObserver> Observers { get; }

            /// <summary>
            /// Indicate if the event is a push event.
            /// Default is (val push = false) to account for pull-replication event.
            /// </summary>
            public bool Push { get; }

            /// <summary>
            /// Use state initialized in a distributed state to initialize this object.
            /// </summary>
            /// <param name="ds">Receives master-message initializer.</param>
            public ReplicationEvent(IDistributedState ds, bool push)
            {
                Push = push;
                // A distributed state without a master list cannot be replicated, so construction
                // fails before any observer is attached.
                ML = ds.MasterList ?? throw new ArgumentNullException();
                LastModifiedMaster = ds.LastModifiedMaster;
                Observers = new HashSet<IReplicationObserver>();
                // Push events target every master-list member except the first, with no upper
                // bound; pull events target only the first member. With members [A, B, C], push
                // gives [B, C] and pull gives [A].
                AddressList = ML.Members.Skip(Push ? 1 : 0).Take(Push ? int.MaxValue : 1).ToArray();
            }

            /// <summary>
            /// Inscript the specified observer and return this.
            /// </summary>
            /// <param name="observer">Observer to record.</param>
            /// <returns>This object.</returns>
            public ReplicationEvent WithObserver(IReplicationObserver observer)
            {
                Observers.Add(observer);
                return this;
            }

            /// <summary>
            /// Add plural observers in the provided enunerable to replication observer set.
            /// </summary>
            /// <param name="observers">Observers to add.</param>
            /// <returns>This object.</returns>
            public ReplicationEvent WithObservers(IEnumerable<IReplicationObserver> observers)
            {
                foreach (IReplicationObserver observer in observers)
                {
                    Observers.Add(observer);
                }

                return this;
            }
        }

        /// <summary>
        /// Signal completion of a replication event.
        /// </summary>
        protected class ReplicationCompleteEvent : EventBase
        {
            /// <summary>
            /// Triggering replication event object.
            /// </summary>
            public ReplicationEvent Trigger { get; }

            /// <summary>
            /// Error that may have occured during replication.
            /// </summary>
            public Exception Error { get; }

            /// <summary>
            /// Construct by recording parameters.
            /// </summary>
            /// <param name="trigger">Triggering object.</param>
            /// <param name="error">Error (if any) that occurred during replication.</param>
            public ReplicationCompleteEvent(ReplicationEvent trigger, ConsensusReplicationResult result, Exception error)
            {
                Trigger = trigger;
                // The result is written onto the trigger event before it is queued.
                // ReplicationComplete later reads it as e.Result, and it is null when the
                // observers faulted.
                Trigger.Result = result;
                Error = error;
            }
        }

        /// <summary>
        /// Handle node error event.
        /// </summary>
        protected class ErrorEvent : EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// Represent a message transaction; a single receive may generate multiple messages
        /// to be sent, there is a 1:N mapping of input messages to output messages.
        /// </summary>
        protected sealed class TransactContext : IDisposable
        {
            private readonly List<BRIVOTEC.Network.Message> _output;

            /// <summary>
            /// Input message to process.
            /// </summary>
            public BRIVOTEC.Network.Message Input { get; }

            /// <summary>
            /// Sender node state.
            /// </summary>
            public IContingentNodeMonitor Node { get; }

            /// <summary>
            /// Send messages/Output messages to send.
            /// </summary>
            public IEnumerable<BRIVOTEC.Network.Message> Output => _output;

            /// <summary>
            /// The authorization ticket, if any, for this transaction.
            /// </summary>
            public IContingentAccessTicket Ticket { get; }

            /// <summary>
            /// Create a context object.
            /// </summary>
            /// <param name="input">Message to process.</param>
            /// <param name="node">Node sending to this node.</param>
            /// <param name="ticket">Account authorization to Repository Manager.</param>
            public TransactContext(BRIVOTEC.Network.Message input, IContingentNodeMonitor node, IContingentAccessTicket ticket)
            {
                Input = input;
                Ticket = ticket;
                // Every transaction needs a sender monitor; a null node fails construction.
                Node = node ?? throw new ArgumentNullException("node");
                _output = new List<BRIVOTEC.Network.Message>();
            }

            /// <summary>
            /// Dispose/release contexnt.
            /// </summary>
            public void Dispose() { }

            /// <summary>
            /// Send message(s) to the output queue.
            /// </summary>
            /// <param name="message">Message to send.</param>
            public void Send(BRIVOTEC.Network.Message message) => _output.Add(message);

            /// <summary>
            /// Send messages to the output queue.
            /// </summary>
            /// <param name="messages">Messages to send.</param>
            public void Send(IEnumerable<BRIVOTEC.Network.Message> messages) => _output.AddRange(messages);
        }
    }
}
