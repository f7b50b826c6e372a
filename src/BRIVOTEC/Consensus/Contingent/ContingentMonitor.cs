using System;
using System.Collections.Generic;
using System.Linq;

using Common;

using DRATAVEL;

using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Consensus.Exceptions;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;


namespace BRIVOTEC.Consensus.Contingent
{
    /// <summary>
    /// The contingent monitor tracks the known states of all CUBE nodes in the cluster, supporting CUBE node communications.
    /// <para>The monitor detects changes to the contingent such as new or removed nodes, or potentially conflicting or restored connections.</para>
    /// </summary>
    internal class ContingentMonitor : IContingentMonitor
    {
 
        /// <summary>
        /// Indexed by node address. Every access takes the lock on this dictionary.
        /// </summary>
        private readonly Dictionary<NetworkAddress, ContingentNodeEntry> _nodes;

        public string Tag;


        public string ContingentName { get; }


        /// <summary>
        /// Lists the monitors for all the CUBE nodes known about the subject data resource, the CUBE nodes forming the contingent.
        /// </summary>
        public IEnumerable<IContingentNodeMonitor> Nodes => GetMonitors();

        /// <summary>
        /// This is the address of the cube node that the monitor is running on.
        /// </summary>
        protected NetworkAddress LocalAddress { get; }

        /// <summary>
        /// Returns TRUE if all the nodes in the contingent are synchronized with regards to their RTS values.
        /// </summary>
        /// <see cref="ContingentNodeEntry.Synchronization"/>
        /// <see cref="ContingentNodeEntry.SetLastRTS(SynchronizationData)"/>
        /// <see cref="ContingentNodeEntry.ResetSynchronization"/>
        public bool IsSynchronized => Nodes.All(e => e.IsLocal || e.IsSynchronized);


        /// <summary>
        /// Returns the numeric count of the number of consensus nodes known to the monitor.
        /// </summary>
        public int NumberOfConsensusNodes { get; private set; }

        /// <summary>
        /// Gets the number of rejecting votes required for a vote of no-confidence.
        /// </summary>
        /// <remarks>The rejection limit is always zero in this solution.  Vote of rejection require affirmative vote.</remarks>
        internal int RejectVotesLimit => 0;



        public bool IsStatusPending => Nodes.Any(s => s.IsStatusPending);


        public event EventHandler NodeSetChanged;


        public ContingentMonitor(string contingentname, NetworkAddress localaddress)
        {
            ContingentName = contingentname;
            LocalAddress = localaddress ?? throw new ArgumentNullException(nameof(localaddress));

            _nodes = new Dictionary<NetworkAddress, ContingentNodeEntry>();
        }



        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(ContingentMonitorVerboseTraceFlag));

        /// <summary>
        /// The tag is shown in parentheses only when it is set.
        /// </summary>
        public override string ToString() => GetType().Name + ((Tag is null) ? null : ("(" + Tag + ")"));

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition) Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }


        /// <param name="store"></param>
        public void Populate(ICertificateStore store)
        {
            foreach (var status in store.Certificates)
            {
                Populate(status);
            }
        }

        /// <param name="cs"></param>
        public void Populate(CertificateSubjectStatus cs)
        {
            var subject = cs.Subject;

            //  Compute the actual CUBE node address.
            NetworkAddress address = NetworkAddressManager.ComputeAddress(subject.NetworkName, subject.PublicKey);

            ContingentNodeEntry monitor = GetEntry(address);
            monitor.RegisterCertificateStatus(cs);
        }


        /// <summary>
        /// Acquirees a monitor for the associated CUBE node.  If no monitor exists for the CUBE node, one is created and registered within the contingent.
        /// </summary>
        /// <param name="address"></param>
        /// <returns>An instance to the <see cref="ContingentNodeEntry"/>.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the <b>address</b> is null.</exception>
        public IContingentNodeMonitor AcquireMonitor(NetworkAddress address) => GetEntry(address);


        /// <summary>
        /// Resets the synchronization state of all monitors in the contingent, setting their respective status to <see cref="BRIVOTEC.Consensus.Data.SynchronizationState.NotStarted"/> and to clear the LastRTS stored property.
        /// </summary>
        /// <see cref="ContingentNodeEntry.IsSynchronized"/>
        /// <see cref="ContingentNodeEntry.Synchronization"/>
        /// <see cref="ContingentNodeEntry.LastRTS"/>
        public void ResetSynchronization()
        {
            lock (_nodes)
            {
                foreach (var node in _nodes.Values)
                {
                    node.ResetSynchronization();
                }
            }
        }


        public void Revalidate(ICertificateStore certificates)
        {
            int numnodes = 0;

            // The analysis runs outside the lock; the resulting set is then applied under the lock
            // so that membership flags and the count change together.
            var nodeset = new HashSet<IContingentNodeMonitor>(new ContingentMembershipAnalysis(this, certificates) { Tag = this.Tag }.GetConsensusNodes());

            lock (_nodes)
            {
                foreach (var node in _nodes.Values)
                {
                    node.IsMember = nodeset.Contains(node);
                    // Every known node is re-flagged, so nodes dropped by the analysis lose
                    // membership here.
                    numnodes += node.IsMember ? 1 : 0;
                }
                NumberOfConsensusNodes = numnodes;
            }

            Trace(Verbose, "M4749-06: contingent revalidation found " + NumberOfConsensusNodes + " consensus nodes.");
        }


        /// <summary>
        /// Returns the contingent monitor entry for the CUBE node with the specified address.
        /// </summary>
        /// <param name="address"></param>
        /// <returns>An instance to the <see cref="ContingentNodeEntry"/>.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the <b>address</b> is null.</exception>
        private ContingentNodeEntry GetEntry(NetworkAddress address)
        {
            bool islocal;
            bool notify = false;
            ContingentNodeEntry monitor;

            lock (_nodes)
            {
                // Lookup and insertion share one lock, so concurrent callers for a new address get
                // a single entry.
                if (!_nodes.TryGetValue(address, out monitor))
                {
                    islocal = address.Equals(LocalAddress);

                    monitor = new ContingentNodeEntry(this, address, islocal);
                    monitor.Tag = Tag;
                    _nodes.Add(address, monitor);

                    Trace(Verbose, "M4061-08: inserted " + address + (islocal ? " (local)" : "") + " now " + _nodes.Count + " node(s).", this.ToDebugString());

                    notify = true;
                }
            }

            // The event is raised after the lock is released so that handlers can call back into
            // the monitor without deadlocking.
            if (notify) TriggerNodeSetChanged();

            return monitor;
        }


        /// <summary>
        /// Returns an enumeration of the local monitors.
        /// </summary>
        /// <returns></returns>
        private IEnumerable<IContingentNodeMonitor> GetMonitors()
        {
            lock (_nodes)
            { 
                // Only nodes registered for this contingent's name are listed, and a copy is
                // returned so callers enumerate outside the lock.
                return _nodes.Values.Where(n => n.IsServiceAssigned).ToList();
            }
        }

        private void TriggerNodeSetChanged()
        {
            // Passes null instead of EventArgs.Empty, so handlers must not read the arguments.
            NodeSetChanged?.Invoke(this, null);
        }
    }
}
