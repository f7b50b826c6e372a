namespace BRIVOTEC.Consensus
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using Common;
    using DRATAVEL.Data;
    using BRIVOTEC.Consensus.Abstract;
    using BRIVOTEC.Consensus.Data;
    using CongregationStates = BRIVOTEC.Consensus.Data.CongregationStates;
    using BRIVOTEC.Consensus.Factory;
    using BRIVOTEC.Consensus.Messages;
    using BRIVOTEC.Network;
    using BRIVOTEC.Security;

    /// <summary>
    /// Per-record consensus state kept by one node. It is driven by inbound insert, congregate,
    /// master and report messages, and it queues outbound messages that the caller collects through
    /// Release.
    /// </summary>
    internal class DistributedState : IDistributedState
    {
        #region Settings

        /// <summary>
        /// This is a shared empty array, so tokens without pending attachments can take part in
        /// SelectMany without a null check.
        /// </summary>
        private static readonly AttachParameters[] NoAttachments = new AttachParameters[0];
        public static bool ShowCycles = false;
        public static bool ShowState = false;
        public static bool ShowReports = false;
        public static bool ShowFailures = false;
        public static bool ShowWinner = false;
        public static bool ShowWinnerDetails = false;
        public static bool ShowMastering = false;

        #endregion

        #region Constants

        /// <summary>The default time-to-live period for an Initial, ForwardAndWait or Congregate state.</summary>
        private const double DefaultTTL = 2.0;
        /// <summary>The initial time-to-live setting.</summary>
        /// <remarks>The time needs to be at least two<br/>seconds if the three-second congregation ...<br/>message should have some reliability.</remarks>
        private const double InitialTTL = 2.0;
        /// <summary>The initial time-to-live setting.</summary>
        /// <remarks>At least 2 seconds are required to ensure that<br/>the contenders have a decent chance to collect<br/>tokens from congregation participants.</remarks>
        private const double CongregateTTL = 2.0;
        /// <summary>The initial time-to-live setting for Master state.</summary>
        private const double MasterTTL = 10.0;

        #endregion

        #region Fields

        /// <summary>
        /// Nodes that asked for this record and must receive the resulting master list. They are
        /// also passed on to other nodes inside congregate messages.
        /// </summary>
        private readonly HashSet<NetworkAddress> _waiters;
        /// <summary>
        /// Nodes that already received an insert request from here, or that sent one. ForwardInsert
        /// skips them, so a request never goes back to its sender and each candidate is tried at
        /// most once.
        /// </summary>
        private readonly HashSet<NetworkAddress> _forwardedto;
        /// <summary>
        /// The last known state of each node, keyed by address: either an Available token or a
        /// Failure. A later entry for the same address replaces the earlier one.
        /// </summary>
        private readonly Dictionary<NetworkAddress, IStateOfANode> _states;
        private readonly AttachmentCollection _attachmentspending;

        /// <remarks>
        /// This hash is used in ApplyReports to determine whether a new ping-message
        /// should be sent. We only send a ping-message once per destination per
        /// local cycle, so if a node is reported multiple times over possibly many
        /// seconds, we still only send the request once.
        /// </remarks>
        private readonly HashSet<NetworkAddress> _statuscheck;

        /// <summary>
        /// This is rebuilt lazily from _states after every InstallState. It stays unset until the
        /// first state is installed.
        /// </summary>
        private Lazy<CongregationToken[]> _tokens;
        /// <summary>
        /// This counts congregate messages received over the lifetime of this instance. It guards
        /// against an endless exchange of messages.
        /// </summary>
        private int _numberofcongregationmessages;
        /// <summary>
        /// Outbound messages collect here until Release hands them over. The field is null whenever
        /// nothing is queued.
        /// </summary>
        private List<BRIVOTEC.Network.Message> _outgoingmessages;

        /// <summary>
        /// Absolute expiry time in UTC. IsExpired compares it against DateTime.UtcNow, so both
        /// sides use the same clock.
        /// </summary>
        private DateTime _expires;
        /// <summary>
        /// This is the cached cycle proposal. Null means it must be proposed again from the current
        /// states and routes on the next access.
        /// </summary>
        private ICycle _cycle;
        #endregion

        #region Construction

        public DistributedState(IConsensusNode node, ConsensusKey key)
        {
            Key = key ?? throw new ArgumentNullException();
            Node = node ?? throw new ArgumentNullException();
            Reports = new ReportCollection();
            _waiters = new HashSet<NetworkAddress>();
            _forwardedto = new HashSet<NetworkAddress>();
            _states = new Dictionary<NetworkAddress, IStateOfANode>();
            _attachmentspending = new AttachmentCollection();
            _statuscheck = new HashSet<NetworkAddress>();
            // The expiry is set before the first state exists, so a fresh instance still expires
            // after DefaultTTL even if no message ever arrives.
            UpdateExpiration(DefaultTTL);

            State = new CongregationStates.Initial();
        }

        #endregion

        #region Properties

        public AttachParameters[] AttachmentsPending => ValidateAttachmentsPending();
        public ICycle Cycle => ValidateCycle();
        public DateTime Expires => _expires;
        /// <summary>
        /// This returns true only once the current UTC time has passed the last expiry set through
        /// UpdateExpiration.
        /// </summary>
        public bool IsExpired => Expires < DateTime.UtcNow;
        public ConsensusKey Key { get; }
        public DateTime LastModifiedLocal { get; private set; }
        public DateTime LastModifiedMaster { get; private set; }
        public DateTime LastModifiedAttachment { get; private set; }
        public double LocalScore => GetLocalScore();
        public MasterList MasterListExisting { get; set; }
        /// <summary>
        /// This is null in every state that does not carry a master list.
        /// </summary>
        public MasterList MasterList => (State as ConsensusStateWithMasterList)?.ML;
        public IConsensusNode Node { get; }
        /// <summary>
        /// The master list holds the two best-scoring available nodes: element 0 is the master and
        /// element 1 is the backup.
        /// </summary>
        public int Redundancy => 2;
        public ReportCollection Reports { get; }
        /// <summary>
        /// These are cycle candidates for which no state is known yet. Their routing is handed on
        /// so that other nodes can reach them.
        /// </summary>
        public RoutingRecord[] Routing => ValidateRouting();
        protected NetworkAddress Self => Node.Address;
        public CongregationState State { get; private set; }
        public IEnumerable<IStateOfANode> States => _states.Values;
        public CongregationToken[] Tokens => _tokens.Value;
        public NetworkAddress[] Waiters => _waiters.ToArray();

        #endregion

        #region Tracing and Diagnostics

        public override string ToString() => "DS(" + Self + "," + Key.To7String() + ")";

        protected void Trace(bool condition, string message)
        {
            if (condition)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
        }

        protected void Trace(string message) => Trace(true, message);

        protected void Warning(string message) => Warning(true, message);

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>In addition to the normal debug information this method<br/>also prints some status information from the node.</summary>
        public string ToDebugString()
        {
            var builder = new StringBuilder();

            foreach (var state in _states.Values.OrderByDescending(e => e.Score))
                builder.AppendLine($"*) {state.Address} {state,-50} {state.Score,10:0.000000}");

            var result = builder.ToString();
            return result;
        }

        #endregion

        #region DistributedState

        /// <summary>
        /// The array is only computed when Tokens is read. A burst of InstallState calls therefore
        /// costs only one rebuild.
        /// </summary>
        private void InvalidateTokens()
        {
            _tokens = new Lazy<CongregationToken[]>(ValidateTokens);
        }

        /// <summary>
        /// Failure entries are left out, so the result holds only tokens that are actually
        /// available.
        /// </summary>
        private CongregationToken[] ValidateTokens()
        {
            return _states.Values.OfType<Available>().Select(e => e.Token).ToArray();
        }

        public void Acquire()
        {
        }

        /// <summary>
        /// This returns default(DateTime), which is DateTime.MinValue, when the member is unknown
        /// or has failed.
        /// </summary>
        public DateTime GetLastModified(NetworkAddress member)
        {
            var result = new DateTime();

            if (_states.TryGetValue(member, out var state) && state is Available available)
                result = available.Token.LastModified;

            return result;
        }

        /// <summary>
        /// This returns null if this node has installed no token yet or is currently recorded as
        /// Failure, because Failure.Token is null.
        /// </summary>
        public CongregationToken GetOwnToken()
        {
            var result = null as CongregationToken;

            if (_states.TryGetValue(Node.Address, out var state) && state.Token is { } token)
                result = token;

            return result;
        }

        /// <summary>
        /// The queue is handed over and reset, so each message is returned exactly once. An empty
        /// list is returned rather than null.
        /// </summary>
        public List<BRIVOTEC.Network.Message> Release()
        {
            var result = _outgoingmessages ?? new List<BRIVOTEC.Network.Message>();
            _outgoingmessages = null;
            return result;
        }

        /// <summary>
        /// An insert request arrives either from another node or from this node itself. Its
        /// attachments are always kept as pending first, so any token or master list built during
        /// this call already includes them.
        /// </summary>
        public void ReceiveInsert(InsertRequest insert)
        {
            var sender = insert.Sender;

            CaptureAttachmentToBeIncluded(insert.Attachments);

            //
            // Only if the insertion request is external,
            // the node is added to the waiters.
            //

            if (sender != Node.Address)
            {
                // The sender becomes a waiter so it is notified of the result. Adding it to
                // _forwardedto keeps ForwardInsert from choosing it as a forward target.
                _waiters.Add(sender);
                _forwardedto.Add(sender);

                // The sender's route is installed before Initiate, so the cycle proposal can
                // already take that route into account.
                if (insert.Routing is { } routing)
                    InstallRoute(sender, routing);
            }

            //
            // If we are in the initial or forward state,
            // then the next step is to initiate this node.
            // After that we are either in congregate or secondary state.
            //

            if (State is CongregationStates.Initial or CongregationStates.ForwardAndWait)
            {
                Initiate();
            }

            //
            // If we already are in congregate state, then nothing 
            // has to be done because the node is already known.
            //

            else if (State is CongregationStates.Congregate)
            {
            }

            //
            // If this node is already master then we hand out the masterlist,
            // because there could have been changes because of local pushes.
            // In that case we do have to extend the list.
            //

            else if (State is CongregationStates.Master master)
            {
                ExtendMasterList(master, sender);
            }

            //
            // If this node is secondary we forward the message to the master.
            //

            else if (State is CongregationStates.Secondary secondary)
            {
                // Member 0 of the master list is the master, so the request goes on to the master.
                ForwardInsert(secondary.ML.Members.First());
            }

            //
            // If this node is discarded we communicate the master again.
            //

            else if (State is CongregationStates.Discarded discarded)
            {
                // A discarded node is outside the cycle. It only repeats the master list as a
                // replica to the requesting node.
                SendMasterReplica(discarded.ML, insert.Sender);
            }

            //
            // Otherwise, this should not happen.
            //

            else Warning($"W3962-03: insert-request had no effect in state [{State}].");
        }

        /// <summary>
        /// Merges reports, routes, tokens and waiters from a congregate message, then advances the
        /// state. It throws after more than 60 such messages for this record.
        /// </summary>
        public void ReceiveCongregate(CongregateMessage congregate)
        {
            _numberofcongregationmessages++;

            // When the limit is passed, the node's states are logged before throwing so the
            // stalled exchange can be traced.
            if (_numberofcongregationmessages > 60)
            {
                Warning("E3945-05: congregation message count limit exceeded:\n" + ToDebugString());
                throw new Exception("E3945-05: congregation message count limit exceeded.");
            }

            CaptureRemoteState(congregate);

            // Initiate runs after the capture because the captured routes and tokens can change
            // the cycle, and therefore whether this node belongs to it.
            Initiate();

            //
            // Only if some remote state was captured we have to check
            // whether the cycle is complete. If there were no new captures
            // then the check would yield the same result as before.
            //

            if (State is CongregationStates.Congregate)
            {
                // The own token is refreshed against the current cycle before the check, because
                // the cycle may have changed during the capture.
                CreateToken();
                CheckComplete();

                //
                // If the check is not complete, the node has to
                // distribute its state to ensure that there is no
                // deadlock. This is necessary for nodes that are
                // not in the meta group and thus do not have any
                // token of their own.
                //

                if (State is CongregationStates.Congregate)
                    SendMessage(MessageFactory.CreateCongregate(this, congregate.Direction, Cycle));
            }
        }

        /// <summary>
        /// The position of this node in the received list decides the outcome. IndexOf gives -1
        /// when the node is absent, 0 for the master and 1 or more for a backup.
        /// </summary>
        public void ReceiveMaster(MasterMessage master)
        {
            var index = master.List.IndexOf(Node.Address);

            if (State is CongregationStates.Congregate)
            {
                if (index == 0)
                {
                    //
                    // This case can occur only if the originator gets the
                    // master message, and this should never happen.
                    //

                    Warning(true, "W3962-01: master received unexpectedly.", master.ToDebugString());
                }
                else if (0 < index)
                {
                    //
                    // Set state to secondary if message was or could have been delivered.
                    // The order of states in the master-message is the same as in
                    // the cycle, i.e. the zero member is the master.
                    //

                    SetState(new CongregationStates.Secondary(master));
                }
                else
                {
                    //
                    // If master-message was not delivered set to discarded.
                    // In this state the master-list is redistributed on
                    // any ConsisusInsertRequest until the contender
                    // eventually synchronizes its final state.
                    //

                    SetState(new CongregationStates.Discarded(master));
                }
            }

            //
            // In all other cases the master message is unexpected because
            // this case is only possible if this node is master by state,
            // but then the message should not have been distributed.
            //

            else if (State is CongregationStates.ForwardAndWait)
            {
                // This node forwarded the request but is not a holder. Every waiter gets the list
                // as a replica before the node switches to Discarded.
                if (index < 0)
                {
                    foreach (var waiter in _waiters)
                        SendMasterReplica(master.List, waiter);

                    SetState(new CongregationStates.Discarded(master));
                }
                else Warning("W3962-02: master received unexpectedly.");
            }

            else if (State is CongregationStates.Secondary secondary)
            {
                // A secondary takes a newer list from its master and passes it on to its own
                // waiters.
                UpdateMasterList(secondary, master);
            }

            else Trace("W3948-04: master message [" + master + "] was not used in state [" + State + "].");
        }

        public void ReceiveReport(Report report)
        {
            Reports.AddReport(report);
            ApplyReports();
        }

        /// <summary>
        /// The value only ever increases, so an older timestamp arriving late cannot move it back.
        /// </summary>
        public void UpdateLastModifiedAttachment(DateTime lastrts)
        {
            if (LastModifiedAttachment < lastrts)
                LastModifiedAttachment = lastrts;
        }

        private void CaptureAttachmentToBeIncluded(IEnumerable<AttachParameters> attachments)
        {
            _attachmentspending.AddRange(attachments);
        }

        private void ClearAttachmentsPending()
        {
            _attachmentspending.Clear();
        }

        private AttachParameters[] ValidateAttachmentsPending()
        {
            return _attachmentspending.ToArray();
        }

        /// <summary>
        /// Joins the local pending attachments with those carried by every available token. The
        /// result goes through AttachmentCollection so that it takes that collection's handling of
        /// repeated entries.
        /// </summary>
        private AttachParameters[] CollectAttachments()
        {
            var statusattachments = States.OfType<Available>().SelectMany(s => s.Token.AttachmentsPending ?? NoAttachments);
            var allattachments = AttachmentsPending.Union(statusattachments);
            var result = new AttachmentCollection(allattachments).ToArray();
            return result;
        }

        private RoutingRecord[] ValidateRouting()
        {
            return Cycle.Candidates
                .Where(c => !_states.ContainsKey(c.Address))
                .Select(c => new RoutingRecord(c))
                .ToArray();
        }

        private void CaptureRemoteState(CongregateMessage congregate)
        {
            // The arrays of a congregate message may be null, and each null is treated as empty.
            foreach (var report in congregate.Reports ?? new Report[0])
                CaptureReport(report);

            // Routes are installed before tokens, so any cycle invalidation they cause is already
            // in place when tokens are compared with the cycle.
            foreach (var record in congregate.Routing ?? new RoutingRecord[0])
                InstallRoute(record.Address, record.Routing);

            foreach (var token in congregate.Tokens ?? new CongregationToken[0])
                CaptureToken(token);

            foreach (var waiter in congregate.Waiters ?? new NetworkAddress[0])
                _waiters.Add(waiter);

            // Reports are applied only once, after all of them are captured. This way one message
            // triggers at most one reaction.
            ApplyReports();
        }

        private void CaptureToken(CongregationToken token)
        {
            // A token accepted under a different cycle means this node's view may be out of date,
            // so the next access proposes the cycle again.
            if (token.AcceptedCycle != Cycle.ID)
            {
                //
                // If the cycle changes as a consequence of a new state, ensure that the cache is cleared.
                //

                InvalidateCycle();
            }

            InstallToken(token);
            InstallRoute(token.Address, token.Routing);
        }

        private void InstallRoute(NetworkAddress address, RoutingVector routing)
        {
            // A changed route may change the candidates and their order, so the cached cycle is
            // discarded.
            if (Node.UpdateRemoteRoute(address, routing))
            {
                //
                // If the cycle changes as a consequence of a new state, ensure that the cache is cleared.
                //

                InvalidateCycle();
            }
        }

        private void InstallToken(CongregationToken token)
        {
            InstallState(new Available(token));
        }

        /// <summary>
        /// The new state always replaces the old one, even when the old one is Available and the
        /// new one is Failure, or the other way round.
        /// </summary>
        private void InstallState(IStateOfANode snew)
        {
            _states.TryGetValue(snew.Address, out var sold);
            _states[snew.Address] = snew;
            InvalidateTokens();
        }

        /// <returns>Indicates whether the master procedure is completed.</returns>
        private bool CheckComplete()
        {
            bool result = true;

            //
            // First checking whether we have received any token from all cycle members.
            //

            if (IsCycleComplete())
            {
                //
                // We check whether it is possible to enter a prepared state.
                // This is only possible if all states received are default
                // or invalid, and if all states have accepted the same cycle.
                //

                var cycles = States.OfType<Available>().GroupBy(s => s.AcceptedCycle);

                // This node may only win if every available token accepted the same cycle.
                // Otherwise nodes could each pick a different master.
                if (1 == cycles.Count())
                {
                    // ScoreComparer puts the highest score first. Ties are ordered by address
                    // string, so every node picks the same winner from the same tokens.
                    var available = States.OfType<Available>().OrderBy(e => e, new ScoreComparer()).First();

                    if (available.Address.Equals(Node.Address))
                        WinCongregation();
                    else
                        result = false;
                }

                //
                // This case is got only if some one of the participants has received overlapping
                // information from multiple cycles. This case  is a normal state, because different
                // nodes may have different perceptions of the nodes at different time. It is upto
                // the local node to replicate new servers to the network.
                //

                else
                {
                    Trace(ShowCycles, "M3945-04: multiple cycles (" + cycles.Count() + ") exist:\n- " + string.Join("\n- ", cycles.Select(e => e.Key)) + "\n" + Cycle.ToDebugString(null, null));
                    result = false;
                }
            }

            //
            // This case is only reached in normal operation if the preparation has not been
            // completed because tokens are missing from some of the members in the cycle.
            //

            else
            {
                Trace(ShowCycles, "M3946-01: incomplete cycle (" + Cycle + "):\n" + Cycle.ToDebugString(
                    a => _states.ContainsKey(a),
                    a => _states.TryGetValue(a, out var s) ? s.AcceptedCycle : null
                    ));
                result = false;
            }

            return result;
        }

        /// <summary>
        /// This builds and installs this node's token, but only if the node is a candidate in the
        /// current cycle. Otherwise no own token exists.
        /// </summary>
        private void CreateToken()
        {
            var candidate = Cycle.GetCandidate(Node.Address, 0);

            if (candidate != null)
            {
                // The last local modification is read fresh each time, so the token reports the
                // current replication status of this record.
                LastModifiedLocal = Node.Database.ReplicationStatus(Key.Bytes).LastModified;

                var token = new CongregationToken()
                {
                    Address = Node.Address,
                    AcceptedCycle = Cycle.ID,
                    Score = candidate.Score,
                    Routing = Node.Routing,
                    MasterListExisting = MasterListExisting,
                    AttachmentsPending = AttachmentsPending,
                    TimeCreated = TimestampFactory.GetNextTimestamp(),
                    LastModified = LastModifiedLocal,
                };

                InstallToken(token);
            }
            else
            {
                //
                // This is the case if node is in meta group and is not part of the cycle.
                //
            }
        }

        /// <summary>
        /// The state is assigned before the entry actions run, because those actions read State and
        /// the master list that belongs to it.
        /// </summary>
        private void SetState(CongregationState snew)
        {
            Trace(ShowState, "M4754-09: state [" + State.ToString().PadRight(30) + "] to [" + snew + "] ...");

            State = snew;

            //
            // Communicate the states if there is a new local state.
            //

            if (snew is CongregationStates.Congregate)
                EnterCongregate();
            else if (snew is CongregationStates.ForwardAndWait)
                ForwardInsert();
            else if (snew is ConsensusStateCompleted)
                EnterCompleted(snew);
        }

        private void EnterCongregate()
        {
            CreateToken();

            //
            // This condition does ensure that only the node that has initiated the
            // procedure by receiving an insert-request triggers the congregation.
            // The other nodes broadcast their message later after the state has changed.
            //

            if (1 == _states.Count)
            {
                TriggerCongregation();
            }

            UpdateExpiration(CongregateTTL);
        }

        /// <summary>
        /// Pending attachments are cleared because they now belong to the completed master list.
        /// The node then takes over the list and the expiry is reset to MasterTTL.
        /// </summary>
        private void EnterCompleted(CongregationState snew)
        {
            //
            // Once the congregation has been started, there are no
            // more usable attachments for this cycle.
            //

            ClearAttachmentsPending();

            Node.CaptureMasterList(this);

            UpdateExpiration(MasterTTL);

            //
            // If this node has secondary state it has received the masterlist and
            // has to use it. If the master is a replica this step has no effect.
            //

            if (snew is CongregationStates.Secondary secondary)
            {
                LastModifiedMaster = secondary.LastModified;

                // A secondary pulls data from the master named in the list, bounded by the
                // master's last modification.
                Node.PullReplication(this);
            }
        }

        /// <summary>
        /// Sends the request to the single best-scoring candidate that has not been tried yet. Once
        /// every candidate has been tried, nothing is sent.
        /// </summary>
        private void ForwardInsert()
        {
            foreach (var c in Cycle.Candidates.Where(c => !_forwardedto.Contains(c.Address)).OrderByDescending(c => c.Score).Take(1))
            {
                _forwardedto.Add(c.Address);
                SendMessage(MessageFactory.CreateInsertRequest(Node, Key, c.Address, AttachmentsPending));
            }
        }

        private void ForwardInsert(NetworkAddress destination)
        {
            _forwardedto.Add(destination);
            SendMessage(MessageFactory.CreateInsertRequest(Node, Key, destination, AttachmentsPending));
        }

        private void CaptureReport(Report report)
        {
            Reports.AddReport(report);
        }

        /// <summary>
        /// Each failed node is recorded once as Failure. Each suspect is pinged at most once during
        /// the lifetime of this instance. Any such change starts a new forward or a new
        /// congregation.
        /// </summary>
        private void ApplyReports()
        {
            var number = 0;

            foreach (var failed in Reports.Failed)
            {
                var isfailure = false;

                // A node that is already recorded as Failure is not counted again, which avoids
                // restarting for the same report.
                if (_states.TryGetValue(failed, out var state))
                    isfailure = state is Failure;

                if (!isfailure)
                {
                    Trace(ShowFailures, "##### FAILURE of node " + failed + " ...");
                    InstallState(new Failure(failed));
                    number++;
                }
            }

            foreach (var suspect in Reports.Suspect)
            {
                if (_statuscheck.Add(suspect))
                {
                    SendMessage(new PingRequest()
                    {
                        Sender = Node.Address,
                        Recipient = suspect,
                    });

                    number++;
                }
            }

            //
            // If there were any changes, there is a need for changeing the state.
            //

            if (0 < number)
            {
                if (State is CongregationStates.ForwardAndWait)
                {
                    ForwardInsert();
                }

                else if (State is CongregationStates.Congregate)
                {
                    // The cycle is proposed again without the failed nodes, and a fresh
                    // congregation is started in both directions.
                    InvalidateCycle();
                    TriggerCongregation();
                }
            }
        }

        /// <summary>
        /// Nodes with no known state count as available. Only a node known to be something other
        /// than Available is excluded from the cycle.
        /// </summary>
        public bool CheckAvailable(NetworkAddress address)
        {
            var result = true;

            if (_states.TryGetValue(address, out var state))
            {
                result = state is Available;
            }

            return result;
        }

        #endregion

        #region Helper Functions

        private void InvalidateCycle()
        {
            _cycle = null;
        }

        /// <summary>
        /// Every member of every cycle accepted by an available token becomes a required node. This
        /// pulls the local proposal towards the cycles that peers already accepted. The list may
        /// repeat addresses.
        /// </summary>
        private ICycle ValidateCycle()
        {
            if (_cycle == null)
            {
                var parameters = new CycleParameters();

                parameters.Redundancy = Redundancy;
                parameters.IsAvailable = CheckAvailable;
                parameters.RequiredNodes = States.OfType<Available>()
                    .SelectMany(e => e.AcceptedCycle.Members)
                    .ToList();

                _cycle = ConsensusCycleOperations.Propose(Node.RT, Key, parameters);
            }

            return _cycle;
        }

        /// <summary>
        /// The cycle counts as complete once every member has any state, including Failure, not
        /// only an Available token.
        /// </summary>
        private bool IsCycleComplete()
        {
            return !Cycle.Members.Where(m => !_states.ContainsKey(m)).Any();
        }

        /// <summary>Initiates the current node with default state.</summary>
        private void Initiate()
        {
            var contained = Cycle.Contains(Node.Address);

            //
            // If this node is in default state, then the states are switched
            // to congregation or delegation, depending on the participation
            // of the node within the cycle.
            //

            if (State is CongregationStates.Initial)
            {
                if (contained)
                    SetState(new CongregationStates.Congregate());
                else
                    SetState(new CongregationStates.ForwardAndWait());
            }

            //
            // For ForwardAndWait, if this node is in forward mode and becomes part
            // of a cycle it transitions to congregation state.
            //

            else if (State is CongregationStates.ForwardAndWait)
            {
                if (contained)
                    SetState(new CongregationStates.Congregate());
                else
                    ForwardInsert();
            }

            //
            // Otherwise, the node is not in initial or forw-and-wait states,
            // and then this procedure has nothing to do.
            //

            else
            {
                //
                // The node has already transitioned to congregate (or discarded, etc.).
                //
            }
        }

        /// <summary>
        /// Messages are sent both ways around the ring so that tokens reach every member from both
        /// sides.
        /// </summary>
        private void TriggerCongregation()
        {
            SendMessage(MessageFactory.CreateCongregate(this, CongregationDirection.Left, Cycle));
            SendMessage(MessageFactory.CreateCongregate(this, CongregationDirection.Right, Cycle));
        }

        /// <summary>
        /// The master list is built before SetState clears the pending attachments, so the
        /// attachments are included in it.
        /// </summary>
        private void WinCongregation()
        {
            var masterlist = CreateMasterList();

            Trace(ShowWinner, "***** " + Node.Address + " WINS " + Cycle.Members.Length + "-cycle [" + masterlist + "] " + masterlist.Timestamp.ToString("O") + " *****"
                + (ShowWinnerDetails ? "\n" + ToDebugString() : ""));

            var state = new CongregationStates.Master(masterlist);

            // The timestamps are set before SetState, because entering the completed state hands
            // this object to the node while these values are being read.
            LastModifiedMaster = LastModifiedLocal;
            LastModifiedAttachment = LastModifiedMaster;

            SetState(state);

            var previous = state.ML.Previous;
            if (previous != null)
            {
                var newmaster = state.ML.Members.First();
                var oldmaster = previous.Members.First();

                if (!newmaster.Equals(oldmaster))
                    Trace("M3848-05: master change " + oldmaster + " -> " + newmaster + ", " + (!state.IsSynchronized ? "synchronize" : "ok") + " [" + state.ML + "] => [" + previous + "] ...");
            }

            NotifyListeners(masterlist);
        }

        private void NotifyListeners(MasterList masterlist)
        {
            // Every available token holder and every waiter gets the list. The HashSet sends each
            // address only once.
            var listeners = new HashSet<NetworkAddress>(States.OfType<Available>().Select(e => e.Address).Concat(_waiters));
            NotifyListeners(masterlist, listeners);
        }

        private void NotifyListeners(MasterList masterlist, IEnumerable<NetworkAddress> listeners)
        {
            // This node never sends to itself.
            foreach (var receiver in listeners.Where(e => e != Node.Address))
            {
                SendMessage(MessageFactory.CreateMaster(this, receiver, masterlist, MasterDisposition.primary));
            }
        }

        /// <summary>
        /// This picks the list with the highest Sequence among the lists carried by peer tokens. It
        /// returns null if no token carries one.
        /// </summary>
        private MasterList GetExistingMasterList()
        {
            var masterlist = States
                .OfType<Available>()
                .Select(e => e.Token.MasterListExisting)
                .OfType<MasterList>()
                .OrderByDescending(m => m.Sequence)
                .FirstOrDefault();

            return masterlist;
        }

        private MasterList CreateMasterList()
        {
            //
            // MASTERLIST
            // We need to create the master list from the new member list, but if
            // there are connected lists in older tokens, then we have to add
            // use these lists to connect the new master list with an older one.
            //

            var result = null as MasterList;
            var existing = GetExistingMasterList();
            // Only the top two by score are taken. With a single available node, the list has one
            // member.
            var members = States.OfType<Available>().OrderBy(e => e, new ScoreComparer()).Select(e => e.Address).Take(Redundancy).ToArray();
            var attachments = CollectAttachments();

            //
            // If there are no attachments and the member list is the same, there is no
            // need to create a new master list.
            //

            if (existing != null && attachments.Length == 0 && existing.AreMembersEqual(members))
            {
                result = existing;
            }

            //
            // In other case there should be a new master list.
            //

            else
            {
                var modified = TimestampFactory.GetNextTimestamp();
                // The new list links to the existing one, which chains it to the previous version.
                result = new MasterList(Key, members, existing, modified, attachments);
            }

            return result;
        }

        private void SendMasterReplica(MasterList list, NetworkAddress recipient)
        {
            SendMessage(MessageFactory.CreateMaster(this, recipient, list, MasterDisposition.replica));
        }

        /// <param name="requestor">The address of the externally initiated node.</param>
        private void ExtendMasterList(CongregationStates.Master state, NetworkAddress requestor)
        {
            //
            // If there are runtime-state tokens pending to be inserted together with
            // insert-request, then these tokens have to be inserted with a new master list.
            //

            if (0 < _attachmentspending.Count)
            {
                var previous = state.ML;
                Trace(ShowMastering, "U3962-06: attachments are pending, extend master-list ...");
                var modified = TimestampFactory.GetNextTimestamp();
                // The pending attachments are copied before SetState, because entering the
                // completed state clears them.
                var extended = new MasterList(Key, previous.Members, previous, modified, _attachmentspending.ToArray());
                SetState(new CongregationStates.Master(extended));
                // The holders and the requestor are notified. Here the Union removes duplicates,
                // which matters if the requestor is itself a holder.
                NotifyListeners(extended, extended.Members.Union(new[] { requestor }));
            }

            //
            // Otherwise if there are no attachments pending, then we simply have to
            // respond to the requestor.
            //

            else
            {
                NotifyListeners(state.ML, new[] { requestor });
            }
        }

        /// <summary>Updates the master-list in secondary state and stores the new masterlist in the node.</summary>
        private void UpdateMasterList(CongregationStates.Secondary state, MasterMessage master)
        {
            Trace(ShowMastering, "M3962-08: master-list update in [" + State + "] set [" + master.List + "] ...");
            // The same list handed again (the master's answer to an insert this node forwarded) keeps the expiry:
            // the key's states on all nodes expire together, else the master's new congregation waits for this one.
            var expires = master.List.Timestamp == state.ML.Timestamp ? _expires : (DateTime?)null;
            SetState(new CongregationStates.Secondary(master));
            _expires = expires ?? _expires;
            NotifyListeners(master.List, _waiters);
        }

        private void UpdateExpiration(double ttl)
        {
            _expires = DateTime.UtcNow.AddSeconds(ttl);
        }

        private void SendMessage(BRIVOTEC.Network.Message message)
        {
            _outgoingmessages = _outgoingmessages ?? new List<BRIVOTEC.Network.Message>();
            _outgoingmessages.Add(message);
        }

        /// <summary>
        /// This returns -1 until the state is completed and this node has a recorded state of its
        /// own.
        /// </summary>
        private double GetLocalScore()
        {
            var result = -1.0;

            if (State is ConsensusStateCompleted && _states.TryGetValue(Node.Address, out var state))
                result = state.Score;

            return result;
        }

        #endregion

        #region Classes

        /// <summary>
        /// Orders by descending score. Equal scores are ordered by address string, so the order is
        /// total and the same on every node.
        /// </summary>
        private class ScoreComparer : IComparer<IStateOfANode>
        {
            public int Compare(IStateOfANode x, IStateOfANode y)
            {
                int result;

                if (x.Score > y.Score)
                    result = -1;
                else if (x.Score < y.Score)
                    result = 1;
                else
                    result = string.Compare(x.Address.SAddress, y.Address.SAddress);

                return result;
            }
        }

        private class Available : IStateOfANode
        {
            public Available(CongregationToken token)
            {
                Token = token ?? throw new ArgumentNullException();
            }

            public NetworkAddress Address => Token.Address;
            public CycleIdentifier AcceptedCycle => Token.AcceptedCycle;
            public bool IsDefect => false;
            public long RoutingVersion => Token.Routing.Version;
            public double Score => Token.Score;
            /// <summary>
            /// An Available entry carries only a token and no congregation state, so reading this
            /// property always throws.
            /// </summary>
            public CongregationState State => throw new NotSupportedException();
            public CongregationToken Token { get; }

            public override string ToString() => GetType().Name + "(" + AcceptedCycle + ")";
        }

        private class Failure : IStateOfANode
        {
            public Failure(NetworkAddress address)
            {
                Address = address;
            }

            public NetworkAddress Address { get; }
            public CycleIdentifier AcceptedCycle => null;
            public long RoutingVersion => throw new NotSupportedException();
            public CongregationToken[] RoutingStatus => throw new NotSupportedException();
            /// <summary>
            /// This value ranks a failed node below any non-negative score.
            /// </summary>
            public double Score => -1.0;
            public CongregationState State => throw new NotSupportedException();
            public CongregationToken Token => null;

            public override string ToString() => GetType().Name;
        }

        #endregion
    }
}
