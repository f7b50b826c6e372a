using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Physical.Connections;
using BRIVOTEC.Network.Physical.Elements;

namespace BRIVOTEC.Network.Physical
{
    /// <summary>
    /// Watches the connectors to one remote address: the address is available while one of them
    /// is connected. Closed connectors are dropped; a change of availability raises StateChanged.
    /// </summary>
    internal class ConnectionMonitor
    {
        private readonly object _syncroot = new object();
        private readonly List<IConnector> _connectors = new List<IConnector>();
        private bool _available;

        public NetworkAddress Address { get; }

        public bool IsAvailable { get { lock (_syncroot) { return _available; } } }

        public event ConnectionAvailabilityEventHandler StateChanged;

        public ConnectionMonitor(NetworkAddress address)
        {
            Address = address ?? throw new ArgumentNullException(nameof(address));
        }

        public IEnumerable<IConnector> Connectors
        {
            get { lock (_syncroot) { return _connectors.ToList(); } }
        }

        /// <summary>
        /// The first connected connector, outbound ones before inbound ones; null when none is.
        /// </summary>
        public IConnector SelectedConnector
        {
            get
            {
                lock (_syncroot)
                {
                    return _connectors.Where(c => c.IsConnected).OrderBy(c => c.IsInbound ? 1 : 0).FirstOrDefault();
                }
            }
        }

        public void ReportConnector(IConnector connector)
        {
            bool added = false;
            lock (_syncroot)
            {
                if (!_connectors.Contains(connector))
                {
                    _connectors.Add(connector);
                    added = true;
                }
            }
            if (added)
            {
                connector.StateChanged += OnConnectorStateChanged;
            }
            Update();
        }

        /// <summary>
        /// The adapter data of the connected peers.
        /// </summary>
        public IEnumerable<AdapterData> QueryPublicationEndpoints()
        {
            lock (_syncroot)
            {
                return _connectors.Where(c => c.IsConnected && c.RemoteAdapterData != null).Select(c => c.RemoteAdapterData).ToList();
            }
        }

        public override string ToString() => GetType().Name + "(" + Address + "," + (IsAvailable ? "available" : "unavailable") + ")";

        private void OnConnectorStateChanged(object sender, EventArgs args)
        {
            if (sender is IConnector connector && connector.IsClosed)
            {
                connector.StateChanged -= OnConnectorStateChanged;
                lock (_syncroot)
                {
                    _connectors.Remove(connector);
                }
            }
            Update();
        }

        private void Update()
        {
            bool changed;
            lock (_syncroot)
            {
                bool available = _connectors.Any(c => c.IsConnected);
                changed = available != _available;
                _available = available;
            }
            if (changed)
            {
                StateChanged?.Invoke(this, new ConnectionAvailabilityEventArgs(this));
            }
        }
    }
}
