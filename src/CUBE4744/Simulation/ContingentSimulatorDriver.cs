using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using BRIVOTEC.Consensus;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;

using Common;

namespace CUBE4744.Simulation
{
    /// <summary>
    /// Runs a contingent's consensus nodes in this process, one on each endpoint of its manifest
    /// (ip:port, loopback), each with its own VDB database and local stream repository under the
    /// DataDirectory parameter. Each node's adapter listens on its endpoint and connects to the
    /// endpoints before it, so the nodes find each other through the service resolver. Start
    /// completes once every node has agreed on the contingent (is ready).
    /// </summary>
    public class ContingentSimulatorDriver : IContingentSimulatorDriver
    {
        private readonly List<NetworkConsensusNode> _nodes = new List<NetworkConsensusNode>();

        public string ContingentName { get; set; }

        public ICollection<string> EndPoints { get; } = new List<string>();

        /// <summary>
        /// Where the nodes' databases and stream repositories live; by default
        /// QUASADEX/ContingentSimulator/&lt;contingent&gt; under the user's local application data.
        /// </summary>
        public string DataDirectory { get; set; }

        /// <summary>
        /// How long Start waits for the nodes to agree, in seconds (Timeout parameter).
        /// </summary>
        public int Timeout { get; set; } = 120;

        /// <summary>
        /// The users (ticket user names, comma-separated) who may do everything on the nodes and
        /// grant others (Supervisor parameter), as the CUBE host's supervisors.
        /// </summary>
        public string Supervisor { get; set; }

        public IEnumerable<NetworkConsensusNode> Nodes => _nodes;

        public override string ToString() => GetType().Name + "(" + ContingentName + ", " + EndPoints.Count + " node(s))";

        public void SetParameters(NameValueCollection parameters)
        {
            DataDirectory = parameters?["DataDirectory"] ?? DataDirectory;
            Supervisor = parameters?["Supervisor"] ?? Supervisor;
            if (int.TryParse(parameters?["Timeout"], out int timeout))
                Timeout = timeout;
        }

        public async Task Start()
        {
            string directory = DataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUASADEX", "ContingentSimulator", ContingentName);
            var endpoints = EndPoints.ToArray();

            for (int i = 0; i < endpoints.Length; i++)
            {
                string name = "node" + i;
                string lsr = Path.Combine(directory, name);
                Directory.CreateDirectory(lsr);

                var adapter = new InternetNetworkAdapter();
                adapter.Start();
                adapter.Bind(endpoints[i], BindAction.Bind);
                for (int j = 0; j < i; j++)
                    adapter.Bind(endpoints[j], BindAction.Connect);

                var node = new NetworkConsensusNode(adapter, name, "Provider=VDB;Data Source=" + directory + ";Initial Catalog=" + name, ContingentName, lsr);
                node.Dispatcher.SetSupervisorAccess((Supervisor ?? "").Split(','));
                node.Dispatcher.Initialize();
                _nodes.Add(node);
                Log.Highlight("M4778-22: CUBE simulator node [{0}] of {1} on {2} starting ...", name, ContingentName.Quote(), endpoints[i]);
                node.Start();
            }

            DateTime due = DateTime.UtcNow.AddSeconds(Timeout);
            while (!_nodes.All(n => n.IsReady))
            {
                if (due < DateTime.UtcNow)
                	throw new TimeoutException("E4778-23: CUBE simulator nodes of " + ContingentName.Quote() + " were not ready within " + Timeout + " s (" + string.Join(", ", _nodes.Select(n => n.NetworkName)) + ").");
                await Task.Delay(250);
            }
        }

        public Task Stop()
        {
            foreach (var node in _nodes)
            {
                node.Adapter.Dispose();
                node.Dispose();
                node.Dispatcher.Dispose();
            }
            _nodes.Clear();
            return Task.CompletedTask;
        }
    }
}
