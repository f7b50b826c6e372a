using System;
using System.Collections.Generic;
using System.Linq;

using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Consensus;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Consensus.Client.Collection;


namespace BRIVOTEC.Consensus.Client
{
    /// <summary>
    /// The client-side registry of known consensus nodes, used to pick an entry node for each
    /// request.
    /// </summary>
    internal class ClientContingentMonitor
    {
        private readonly Dictionary<NetworkAddress, NodeEntry> _nodes;

        public int Count => _nodes.Count;

        public Random Random { get; }


        public ClientContingentMonitor()
        {
            _nodes = new Dictionary<NetworkAddress, NodeEntry>();
            Random = new Random();
        }

        public NodeEntry GetNodeEntry(NetworkAddress address, bool createif)
        {
            NodeEntry entry;
            lock (_nodes)
            { 
                // The non-short-circuit & still evaluates the lookup. When createif is false and
                // the address is unknown, null is returned.
                if (!_nodes.TryGetValue(address, out entry) & createif)
                {
                    entry = new NodeEntry(address);
                    _nodes.Add(address, entry);
                }
            }
            return entry;
        }

        public NetworkAddress[] GetContingentNodes()
        {
            lock (_nodes)
            {
                return _nodes.Select(p => p.Key).ToArray();
            }
        }


        /// <summary>
        /// Randonly selects an item from the given list of consensus nodes, used to load balance consensus API and database requests.
        /// </summary>
        /// <param name="addresses">An array of CUBE node addresses to choose from.</param>
        /// <returns></returns>
        /// <remarks>The Consensus API will use the selected node as the point of entry for for API calls.  Read/write operations will vary.</remarks>
        public NetworkAddress NodeSelect(params NetworkAddress[] addresses)
        {
            lock (_nodes)
            {
                // Null addresses are removed. When none remain, the choice falls back to every
                // known node.
                addresses = addresses.OfType<NetworkAddress>().ToArray();
                addresses = (addresses.Length > 0) ? addresses : _nodes.Keys.ToArray();
            }
            // Throws if there are no usable addresses and no known nodes, because the random range
            // would be empty.
            int index;
            lock (_nodes)
            {
                index = Random.Next(0, addresses.Length);
            }

            NetworkAddress selected = addresses[index];
            return selected;
        }
    }
}
