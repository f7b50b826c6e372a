/*
 * Route to a node on the local adapter, reporting the adapter's own address and a metric of zero.
 * The decision to relay is left to the node when it implements the options interface.
 */
using System;
using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.Network.Logical
{
    class LocalNodeRoute : ILocalRoute, ILogicalRouteOptions
    {
        protected INetworkAdapter Adapter { get; }

        public NetworkAddress AdapterAddress => Adapter.LocalAddress;
        public int Metric => 0;
        public INetworkNode Node { get; }

        public LocalNodeRoute(INetworkAdapter adapter, INetworkNode node)
        {
            Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            Node = node ?? throw new ArgumentNullException(nameof(node));
        }

        public override string ToString() => GetType().Name + "(" + Node?.ToString() + ")";

        public bool WantRelay(Message message)
        {
            var wantrelay = false;
            // Nodes without INetworkNodeOptions never ask for relay.
            if (Node is INetworkNodeOptions opts)
                wantrelay = opts.WantRelay(message);
            return wantrelay;
        }
    }
}
