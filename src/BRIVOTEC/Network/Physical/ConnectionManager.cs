/*
 * Keeps one ConnectionMonitor per remote address, creating it the first time a connector for that
 * address is registered. Select looks up that monitor and returns its chosen connector. Every
 * monitor's StateChanged is forwarded to AvailabilityChanged subscribers. Connectors merges the
 * pending set with all monitors' connectors. The dictionary and the pending set are each locked on
 * themselves, and the handler is guarded by _syncroot.
 */
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Physical.Connections;
using BRIVOTEC.Network.Physical.Elements;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Network.Physical
{
    internal class ConnectionManager : IConnectionManager
    {
        public bool IsConnectionPending { get => 0 < _pending.Count; }
        private readonly Dictionary<NetworkAddress, ConnectionMonitor> _entries;
        private readonly object _syncroot = new object();
        private ConnectionAvailabilityEventHandler _avchanged;
        private readonly HashSet<IConnector> _pending;

        #region Events

        /// <summary>
        /// Explicit accessors let add and remove share _syncroot with the snapshot taken in
        /// OnMonitorStateChanged.
        /// </summary>
        public event ConnectionAvailabilityEventHandler AvailabilityChanged
        {
            add
            {
                lock (_syncroot)
                {
                    _avchanged += value;
                }
            }

            remove
            {
                lock (_syncroot)
                {
                    _avchanged -= value;
                }
            }
        }

        #endregion Events

        #region Constructors

        public ConnectionManager()
        {
            this._entries = new();
            this._pending = new();
        }

        #endregion Constructors

        #region Properties

        public IEnumerable<IConnector> Connectors => GetConnectors();

        #endregion Properties

        #region Methods

        public void Register(IConnector connector)
        {
            // A connector without a remote address is not recorded in any monitor.
            if (connector.RemoteAddress is not null)
            {
                var entry = GetEntry(connector.RemoteAddress, true);
                entry.ReportConnector(connector);
            }
        }

        public IConnector Select(NetworkAddress address)
        {
            IConnector value = null;
            // Passing false means a lookup never creates a monitor, so an unknown address yields
            // null.
            ConnectionMonitor entry = GetEntry(address, false);

            if (entry is not null)
            {
                value = entry.SelectedConnector;
            }

            return value;
        }

        public IEnumerable<AdapterData> QueryPublicationEndpoints()
        {
            IEnumerable<AdapterData> result;

            lock (_entries)
            {
                // ToList runs the query while the lock is held. Without it, the deferred query
                // would read the dictionary after the lock is released.
                result = _entries.Values.SelectMany(e => e.QueryPublicationEndpoints()).ToList();
            }

            return result;
        }

        private ConnectionMonitor GetEntry(NetworkAddress address, bool createif)
        {
            ConnectionMonitor monitor;
            lock (_entries)
            {
                // If the address is missing and createif is false, TryGetValue has left monitor
                // null, and that null is returned.
                if (!_entries.TryGetValue(address, out monitor) && createif)
                {
                    monitor = new(address);
                    // Subscribed once per monitor, at creation, inside the lock.
                    monitor.StateChanged += OnMonitorStateChanged;
                    _entries.Add(address, monitor);
                }
            }

            return monitor;
        }

        private void OnMonitorStateChanged(object sender, ConnectionAvailabilityEventArgs args)
        {
            ConnectionAvailabilityEventHandler changed;
            lock (_syncroot)
            {
                // The delegate is copied under the lock and invoked outside it, so handlers run
                // without holding _syncroot.
                changed = this._avchanged;
            }

            if(changed is not null)
            {
                changed(sender, args);
            }
        }

        private IEnumerable<IConnector> GetConnectors()
        {
            // The set keeps a connector only once, even if it is both pending and held by a
            // monitor.
            HashSet<IConnector> result = new();

            lock (_pending)
            {
                foreach(IConnector pending in this._pending)
                {
                    result.Add(pending);
                }
            }

            lock(_entries)
            {
                foreach(IConnector connector in _entries.Values.SelectMany(e => e.Connectors))
                {
                    result.Add(connector);
                }
            }

            return result;
        }

        #endregion Methods
    }
}
