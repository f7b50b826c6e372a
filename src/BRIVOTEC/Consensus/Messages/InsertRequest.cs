/*
 * Keyed insert request that carries attachments. MessageFactory sets Routing only when the sender
 * is a consensus node, and leaves it null otherwise.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Security.Data;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Messages
{
    public sealed class InsertRequest : KeyMessage
    {
        public const ushort TypeID = 1;
        public RoutingVector Routing;
        public AttachParameters[] Attachments;
        public NetworkAddress[] Waiters;
    }
}
