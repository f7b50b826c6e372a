/*
 * Pairs a sent message with the handler for its reply. RequestMonitor stores one per request
 * timestamp and hands it back, removing it, when the matching response arrives.
 */
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Network
{
    internal class PendingRequest
    {
        public ResponseHandler Handler
        {
            get;
        }

        public Message Request
        {
            get;
        }

        public PendingRequest(Message request, ResponseHandler responsehandler)
        {
            Request = request;
            Handler = responsehandler;
        }
    }
}
