/*
 * Caches status lookups for a contingent viewer's nodes, with one entry per network address.
 * GetEntry creates an entry on first request under a lock, so concurrent callers share it. Each
 * entry holds a lazily started task that sends a StatusOperation to its address through the viewer
 * and keeps the first response. Because the Lazy caches the task itself, the request is sent once
 * per entry, and every later reader awaits the same outcome, including a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CUBE4744.Monitoring.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Consensus.Client;

namespace CUBE4744.Monitoring
{
    class NodeStatusCollection
    {
        #region Life Cycle

        public ContingentViewer Viewer { get; }

        public NodeStatusCollection(ContingentViewer viewer)
        {
            Viewer = viewer;
            _nodestatus = new Dictionary<BRIVOTEC.Network.NetworkAddress, NodeStatusEntry>();
        }

        #endregion

        #region Manager Members

        /// <summary>
        /// Looking up and adding under the same lock ensures that two threads asking for one
        /// address receive the same entry.
        /// </summary>
        public NodeStatusEntry GetEntry(NetworkAddress address)
        {
            NodeStatusEntry   e;

            lock (_nodestatus)
            {
                if (!_nodestatus.TryGetValue(address, out e))
                {
                    e = new NodeStatusEntry(this, address);

                    _nodestatus.Add(address, e);
                }
            }

            return e;
        }
        #endregion

        #region Local Members

        private Dictionary<NetworkAddress, NodeStatusEntry> _nodestatus;

        #endregion
    }

    class NodeStatusEntry
    {
        #region Life Cycle

        public NetworkAddress Address { get; }

        public NodeStatusCollection Parent { get; }

        /// <summary>
        /// The first read starts the status request, and later reads return the same task.
        /// </summary>
        public Task<DRATAVEL.Data.StatusResponse> Status => _status.Value;

        public NodeStatusEntry(NodeStatusCollection parent, NetworkAddress address)
        {
            Parent = parent;
            Address = address;

            InvalidateStatus();
        }
        #endregion

        #region Implementation

        /// <summary>
        /// Replacing the Lazy makes the next Status read send a fresh request. The constructor
        /// calls this, so _status is set for every entry.
        /// </summary>
        private void InvalidateStatus()
        {
            _status = new Lazy<Task<DRATAVEL.Data.StatusResponse>>(ValidateStatus);
        }
        /// <summary>
        /// Sends one status request to this entry's address and returns the first response, or null
        /// when none arrived.
        /// </summary>
        private async Task<DRATAVEL.Data.StatusResponse> ValidateStatus()
        {
            StatusOperation          status = new StatusOperation();

            status.Destination = Address;
            
            await Parent.Viewer.Execute(status);
            
            var               result = status.Responses.FirstOrDefault();

            return result;
        }

        #endregion

        #region Local Members

        Lazy<Task<DRATAVEL.Data.StatusResponse>> _status;

        #endregion
    }
}
