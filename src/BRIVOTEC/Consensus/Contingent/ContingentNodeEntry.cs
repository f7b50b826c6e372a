using System;
using System.Collections.Generic;
using System.Linq;

using Common;

using DRATAVEL;

using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Consensus;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Consensus.Contingent
{
    /// <summary>
    /// Tracks one node's certificate, bindings, services, pending status request and
    /// synchronization progress.
    /// </summary>
    internal class ContingentNodeEntry : IContingentNodeMonitor
    {

        Subject _subject;
        readonly object _syncroot = new object();

        private readonly SortedList<DateTime, CertificateSubjectStatus> _certificates;

        private readonly Dictionary<NetworkAddress, AdapterData> _bindings;


        private readonly HashSet<string> _servicnames;

        /// <summary>
        /// The state of synchronization for the node.
        /// </summary>
        private SynchronizationState _syncstate;


        private Messages.StatusMessage _laststatusrequest;


        public string Tag;

        public NetworkAddress Address { get; }

        /// <summary>
        /// The latest network bindings of the CUBE node.
        /// </summary>
        public IEnumerable<AdapterData> Bindings => GetBindings();

        public CertificateSubjectStatus CertificateStatus { get; private set; }

        /// <summary>
        /// Indicates if the entry still participates in the consensus .
        /// </summary>
        public bool IsActive => !(Subject is null);

        public bool IsLocal { get; private set; }

        /// <summary>
        /// Only the latest status request is tracked, and setting a new one replaces the earlier
        /// one.
        /// </summary>
        public bool IsStatusPending => _laststatusrequest != null;


        public bool IsServiceAssigned => GetIsServiceAssigned();

        private bool GetIsServiceAssigned()
        {
            // The node counts as assigned only after it registers a service whose name matches the
            // contingent name exactly.
            lock (_syncroot) return _servicnames.Contains(Monitor.ContingentName);
        }

        public bool IsMember { get; internal set; }

        public bool IsSynchronized => SynchronizationState.Completed == Synchronization;

        public System.DateTime LastRTS { get; private set; }

        protected ContingentMonitor Monitor { get; }



        /// <summary>
        /// The subject data about the CUBE Node obtained from the latest validated X.509 certificate.
        /// </summary>
        /// <remarks>null indicates the CUBE node has no valid credential</remarks>
        public Subject Subject => CertificateStatus?.Subject;


        /// <summary>
        /// Returns the synchronization state value of the monitor.
        /// </summary>
        public SynchronizationState Synchronization => _syncstate;


        public ContingentNodeEntry(ContingentMonitor monitor, NetworkAddress address, bool islocal)
        {
            Monitor = monitor ?? throw new ArgumentNullException();
            Address = address ?? throw new ArgumentNullException();

            // This starts non-null, so the Subject property never meets a null status before
            // registration.
            CertificateStatus = new CertificateSubjectStatus();

            IsLocal = islocal;

            // A local node starts as Registered, not NotStarted, so StartSynchronization throws
            // for it until it is reset.
            SetState(IsLocal ? SynchronizationState.Registered : SynchronizationState.NotStarted);

            _certificates = new SortedList<DateTime, CertificateSubjectStatus>();
            _bindings = new Dictionary<NetworkAddress, AdapterData>();
            _servicnames = new HashSet<string>();
        }


        private bool ShowState => false;


        public override string ToString() => "ContingentEntry(" + Tag + ", " + Address?.ToString() + ")";

        private void Trace(bool condition, string message)
        {
            if (condition) Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
        }


        private void SetState(SynchronizationState snew)
        {
            // The trace is written only for a real transition, and repeated sets are ignored.
            if (_syncstate != snew)
            {
                Trace(ShowState, "M4747-04: state [" + _syncstate + "] => [" + snew + "] ...");
                _syncstate = snew;
            }
        }

        /// <param name="cs"></param>
        public void RegisterCertificateStatus(CertificateSubjectStatus cs)
        {
            lock (_syncroot)
            {
                CertificateStatus = cs;
            }
        }

        /// <param name="sep"></param>
        public void RegisterEndpoint(ServiceEndpointDescriptor sep)
        {
            foreach (var ap in sep.Bindings)
            {
                // Bindings are merged by adapter address, and a later binding for the same adapter
                // replaces the earlier one.
                RegisterBinding(ap);
            }
        }

        public void RegisterService(string servicename)
        {
            lock (_syncroot)
            {
                if (_servicnames.Add(servicename))
                    Trace(false, "R4770-05: CUBE node " + Address?.ToString() + " service " + servicename.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " added.");
            }
        }

        /// <summary>
        /// Sets the last RTS value for the CUBE node, the <see cref="SynchronizationData.LastTimestamp"/>.
        /// </summary>
        /// <param name="sdata"></param>
        /// <remarks>Assumption here is that Synchronization was <see cref="SynchronizationState.Pending"></see> and sets Synchronization to <see cref="SynchronizationState.Completed"/>, completing this intervention!</remarks>

        public void SetLastRTS(SynchronizationData sdata)
        {
            // Calls made outside Pending are ignored, so late replies cannot move the state.
            if (SynchronizationState.Pending == Synchronization)
            {
                // LastRTS only moves forward. Example: a stored value of 10:05 is kept when the
                // reply carries 10:03.
                if (LastRTS < sdata.LastTimestamp)
                {
                    LastRTS = sdata.LastTimestamp;
                }
                // The state completes only when no keys were lost. Otherwise it stays Pending,
                // waiting for a later reply.
                if ((sdata.LostConsensusKeys?.Length ?? 0) == 0)
                {
                    SetState(SynchronizationState.Completed);
                }
            }
        }

        /// <summary>
        /// Records the status request pending for the remote CUBE node.
        /// </summary>
        /// <param name="message"></param>
        public void SetStatusPending(StatusMessage message)
        {
            _laststatusrequest = message;
        }



        /// <summary>
        /// Clears the pending status request if it matches the given message.
        /// </summary>
        /// <param name="message"></param>
        /// <returns>True if the pending request was cleared, otherwise false.</returns>
        public bool ClearPending_STATUS(BRIVOTEC.Network.Message message)
        {
            bool acquired = false;

            var status = _laststatusrequest;
            if (status != null)
            {
                // A reply clears the request only when its RequestTimestamp matches the pending
                // request's Timestamp, so replies to superseded requests are ignored.
                if (message.RequestTimestamp == status.Timestamp)
                {
                    _laststatusrequest = null;
                    acquired = true;
                }
            }

            return acquired;
        }

        /// <param name="lastrts"></param>
        public DateTime StartSynchronization(DateTime lastrts)
        {
            // Only allowed from NotStarted. Calling it twice, or on a local entry before a reset,
            // throws.
            if (SynchronizationState.NotStarted == Synchronization)
            {
                SetState(SynchronizationState.Pending);
                LastRTS = lastrts;
            }
            else throw new InvalidOperationException("E3959-07: synchronization was not started.");
            
            return LastRTS;
        }


        /// <summary>
        /// Resets the synchronization states <see cref="Synchronization"/> to <see cref="SynchronizationState.NotStarted"></see> and the <see cref="LastRTS"/> to its default value.
        /// </summary>
        public void ResetSynchronization()
        {
            SetState(SynchronizationState.NotStarted);
            // The default DateTime is earlier than any real timestamp, so the next SetLastRTS
            // always accepts its value.
            LastRTS = default(DateTime);
        }

        #region Helpers:

        /// <summary>
        /// Registers a new binding with the monitor.
        /// </summary>
        /// <param name="binding"></param>
        private void RegisterBinding(AdapterData binding)
        {
            lock (_bindings)
            {
                _bindings[binding.AdapterAddress] = binding;
            }
        }

        /// <summary>
        /// Gets a list of the latest bindings for the monitor.
        /// </summary>
        /// <returns>An array of adapter properties describing network bindings</returns>
        private IEnumerable<AdapterData> GetBindings()
        {
            lock (_bindings)
            { 
                // A snapshot is returned so callers can enumerate while bindings change.
                return _bindings.Values.ToList();
            }
        }


        private void InvalidateSubject()
        {
            _subject = null;
        }

        private Subject ValidateSubject()
        {
            if (_subject is null)
            {
                // Takes the status with the latest timestamp in the sorted list and caches its
                // subject until it is invalidated.
                var certificate = _certificates.Values.LastOrDefault();
                _subject = certificate?.Subject;
            }

            return _subject;
        }
        #endregion Helpers
    }
}
