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
        /// returns null when nothing matches.
        /// </summary>
        public PendingRequest TryGetPendingRequest(Message message)
        {
            PendingRequest request;

            lock (_reqmap)
            {
                _reqmap.TryGetValue(message.RequestTimestamp, out request);
            }

            return request;
        }

    }
}
