using System;
using System.Collections.Generic;
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using Common;

namespace BRIVOTEC.Consensus.Network
{
    /// <summary>
    /// Not inhertied from StatefulObject. 
    /// </summary>
    internal class RequestMonitor
    {
        public NetworkConsensusNode Node
        {
            get;
        }
        private readonly Dictionary<DateTime, PendingRequest> _reqmap;

        public RequestMonitor(NetworkConsensusNode node)
        {
            Node = node;
            _reqmap = new Dictionary<DateTime, PendingRequest>();
        }

        /// <summary>
        /// Keyed by the request timestamp; a second request with the same timestamp replaces the
        /// first silently.
        /// </summary>
        public void RegisterRequest(Message message, ResponseHandler responsehandler)
        {
            lock (_reqmap)
            {
                _reqmap[message.Timestamp] = new PendingRequest(message, responsehandler);
            }
        }

        /// <summary>
        /// Looks up by the message's RequestTimestamp, so pass the response, not the request;
        /// the entry is removed, so a second response finds null, as does one that matches nothing.
        /// </summary>
        public PendingRequest TryGetPendingRequest(Message message)
        {
            PendingRequest request;

            lock (_reqmap)
            {
                if (_reqmap.TryGetValue(message.RequestTimestamp, out request))
                    _reqmap.Remove(message.RequestTimestamp);
            }

            return request;
        }

    }
}
