/*
 * Wraps one node's network address, which is set once at construction and is read-only from
 * outside the class.
 */
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Client.Collection
{
    internal class NodeEntry
    {
        public NetworkAddress Address { get; private set; }

        public NodeEntry(NetworkAddress address)
        {
            Address = address;
        }

        public NodeEntry WithEndpoint(BRIVOTEC.Network.Logical.Data.ServiceEndpointDescriptor sep)
        {
            return this;
        }
    }
}
