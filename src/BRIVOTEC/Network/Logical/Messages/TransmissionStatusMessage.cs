/*
 * Transmission status message with a code, a reason, an adapter list and a session. ToString shows
 * sender, recipient and status code, and the serializer encodes all four fields.
 */
using System.Collections.Generic;

using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Logical.Messages
{
    public class TransmissionStatusMessage : Message
    {
        public const ushort TypeID = 0x0101;

        public string ReasonText;
        public TransmissionStatusCode StatusCode;
        public List<NetworkAddress> AdapterList;
        public long Session;

        public TransmissionStatusMessage() : base() { }

        public override string ToString() =>
            ("TSM(" +
            Sender + "," +
            Recipient + "," +
            StatusCode + ")");
    }
}
