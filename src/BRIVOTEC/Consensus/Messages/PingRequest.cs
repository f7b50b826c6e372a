/*
 * Bare message with type identifier 19 and no payload fields.
 */
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Messages
{
    internal class PingRequest : Message
    {
        public const ushort TypeID = 19;
    }
}
