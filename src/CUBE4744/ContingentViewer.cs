/*
 * Serves monitoring data for one contingent entry. Consensus statistics and the node list are each
 * fetched once through the entry's client node and cached as tasks, so repeated requests share one
 * result, or one failure. A nested reader renders the statistics as SVG. Each node address becomes
 * a result row filled from its status items, with menu actions attached. Other operations pass
 * through Execute, which adds the viewer's credential, and simulator start requests go through the
 * object's event queue.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRIVOTEC.Contingent;
using DRATAVEL.Data;
using BRIVOTEC.Consensus.Statistics;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Consensus.Client.Operations;

using CUBE4744.Monitoring;
using CUBE4744.Monitoring.Abstract;
using CUBE4744.Monitoring.Data;
using CUBE4744.Simulation;
using Common.Stateful;

using Common;
using BRIVOTEC.Network;
using BRIVOTEC.Security;

namespace CUBE4744
{
    public class ContingentViewer: StatefulObject, IContingentViewer
    {
        private CUBE4744.Monitoring.ContingentSimulatorWrapper _simulator;

        private Lazy<Task<ConsensusStatisticsDataSet>> _consensusstatistics;
        private Lazy<Task<ContingentNodeCollection>> _contingentnodecollection;

        public IContingentEntry Entry { get; }

        public X509Certificate2 Credential { get; }

        protected Task<ConsensusStatisticsDataSet> ConsensusStatistics { get { return _consensusstatistics.Value; } }

        private MenuBuilder MB { get; }

        private NodeStatusCollection Nodes { get; }
        
        public ContingentViewer(IContingentEntry entry, X509Certificate2 credential)
        {
            Entry = entry; Credential = credential;

            Nodes = new NodeStatusCollection(this);

            MB = new MenuBuilder();

            _consensusstatistics = new Lazy<Task<ConsensusStatisticsDataSet>>(ValidateConsensusStatistics);
            _contingentnodecollection = new Lazy<Task<ContingentNodeCollection>>(ValidateContingentNodeCollection);

            AddHandler<SimulatorStartEvent>(ProcessSimulatorStart);
        }

        protected override bool ShowEvents { get { return true; } }

        /// <summary>
        /// Sends a "consensus-statistics" control operation and then reads the result back from
        /// that same operation object after Execute.
        /// </summary>
        private async Task<ConsensusStatisticsDataSet> ValidateConsensusStatistics()
        {
            ControlOperation control = new ControlOperation();

            control.Action = "consensus-statistics";

            Trace(true, "M4784-05: waiting for node ...");
            IContingentClientNode node = await Entry.GetNode();

            Trace(true, "M4784-05: execute control ...");
            await node.Execute(control);

            ConsensusStatisticsDataSet result = control.ConsensusStatistics;

            // Expects the summary table to hold at least one row; with none, the indexer throws
            // and the cached statistics task faults.
            Trace(true, "M4784-05: received statistics from " + result.Summary.Rows[0]["NumberOfNodes"] + " node(s).");

            return result;
        }

        private async Task<ContingentNodeCollection> ValidateContingentNodeCollection()
        {
            IContingentClientNode clientnode = await Entry.GetNode();

            ContingentNodeCollection result = new ContingentNodeCollection();

            // Select is lazy, so ConvertNode runs for each address only when WhenAll enumerates
            // it; all the conversions then run concurrently.
            var tasks = clientnode.ContingentNodes.Select(ConvertNode);

            // WhenAll keeps the order of the addresses, and one failing conversion faults the
            // whole collection.
            result.Nodes = (await Task.WhenAll(tasks)).ToList();

            return result;
        }

        public Task<ContingentNodeCollection> GetContingentNodes() { return _contingentnodecollection.Value; }

        /// <summary>
        /// Only "consensus-statistics" in format "svg" or ".svg" is served. The name is checked
        /// first, and a null or other format throws. Because the method is async, these exceptions
        /// arrive through the returned task.
        /// </summary>
        public async Task<CUBE4744.Monitoring.Abstract.IContentReader> GetContentReader(string name, string format = null)
        {
            switch (name)
            {
                case "consensus-statistics":
                    switch (format)
                    {
                        case "svg":
                        case ".svg":
                            {
                                ConsensusStatisticsDataSet ds = await ConsensusStatistics;

                                return new ConsensusFlowerReader(ds);
                            }
                        default:
                            throw new NotSupportedException("E4784-04: CUBE contingent viewer content format " + format.Quote() + " was not supported.");
                    }
                default:
                    throw new NotSupportedException("E4783-05: CUBE contingent viewer content element "+name.Quote()+" was not supported.");
            }
        }

        public async Task<Operation> Execute(Operation op)
        {
            if(Credential!=null)
            {
                // A security context already set on the operation is kept; the credential only
                // serves as a default.
                op.Security = op.Security ?? new ClientSecurityContext(Credential);
            }
            
            IContingentClientNode clientnode = await Entry.GetNode();

            await clientnode.Execute(op);

            // Returns the same instance, since results are read from the operation's own
            // properties.
            return op;
        }

        private class ConsensusFlowerReader : IContentReader
        {
            public string ContentType { get { return "image/svg+xml"; } }

            private ConsensusStatisticsDataSet DataSet { get;  }

            public ConsensusFlowerReader(ConsensusStatisticsDataSet ds)
            {
                DataSet = ds;
            }

            /// <summary>
            /// Writes the whole image synchronously into the caller's stream and returns an already
            /// completed task.
            /// </summary>
            public Task Read(Stream destination)
            {
                StatisticsConverter.ConvertConsensusStatisticsToFlower(destination, DataSet);
                return Task.FromResult(0);
            }
        }

        private class SimulatorStartEvent: StatefulObject.WaitableEventTaskBase<int>
        {

        }

        private async Task<ContingentNodeResult> ConvertNode(NetworkAddress address)
        {
            ContingentNodeResult result = new ContingentNodeResult();

            result.SAddress = address.SAddress;
            // Requires an SAddress of at least eight characters; otherwise Substring throws and
            // this node's conversion faults.
            result.SAddress8 = result.SAddress.Substring(0, 8);

            result.NetworkName = address.NetworkName;

            NodeStatusEntry entry = Nodes.GetEntry(address);

            // With no status entry or a null status, the row holds only the address and network
            // name besides its actions.
            if(entry != null)
            {
                StatusResponse status = await entry.Status;

                if (status != null)
                {
                    result.UPN = status.UPN;

                    // If several items of one kind appear, the last one wins, because each simply
                    // overwrites the fields.
                    foreach (var item in status.Items)
                    {
                        NodeStatus nodestatus = item as NodeStatus;

                        if (nodestatus != null)
                        { 
                            result.NumberOfKeys = nodestatus.NumberOfKeys;
                            result.NumberOfNodes = nodestatus.NumberOfNodes;

                            result.KeyIdentifier = nodestatus.KeyIdentifier;
                        }
                        else
                        {
                            StorageStatus storage = item as StorageStatus;
                            if (storage != null)
                            {
                                result.StorageKey = storage.StorageKey.ToBase32();
                            }
                            else
                            {
                                SessionStatus session = item as SessionStatus;

                                if (session != null)
                                {
                                    result.ActiveQuota = session.ActiveQuota;
                                    result.BSUsed = session.BSUsed;
                                }
                            }
                        }
                    }
                }
            }

            // Actions are computed from whatever fields were filled, so rows without status are
            // passed to GetActions as well.
            result.Actions = MB.GetActions(result);

            return result;
        }

        #region Simulator / Wrapper

        public Task StartSimulator() { return QueueEvent(new SimulatorStartEvent()).Task; }

        /// <summary>
        /// Runs as the handler of the queued start event; only the first start creates the wrapper,
        /// and later ones keep it.
        /// </summary>
        void ProcessSimulatorStart(SimulatorStartEvent e)
        {
            if(_simulator == null)
            {
                _simulator = CreateSimulator();
            }
        }

        private ContingentSimulatorWrapper CreateSimulator()
        {
            return new ContingentSimulatorWrapper();
        }

        #endregion

        #region ConsensusState

        private class ConsensusStatisticsEvent : StatefulObject.WaitableEventTaskBase<Stream>
        {

        }

        #endregion
    }
}
