/*
 * Authentication request or reply. NetworkMessageSerializer encodes only Action, Status and
 * Certificate, so SessionID, Nonce, AuthData and ProtocolKind are not part of that encoding.
 */
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Network.Logical.Messages
{
    public class AuthenticationMessage : Message
    {
        /// <summary>
        /// Type identifier that the serializer switches on.
        /// </summary>
        public const ushort TypeID = 0x0104;

        public AuthenticationAction Action;
        public Certificate Certificate;
        public long SessionID;
        public AuthenticationStatus Status;
        public byte[] Nonce;
        public byte[] AuthData;
        public object ProtocolKind;

        public AuthenticationMessage() : base() { }

        public override string ToString() =>
            ("AUTH(" +
            Sender + "," +
            Recipient + "," +
            (IsRequest ? "Q" : "R") + "," +
            Action + ")");
    }
}
