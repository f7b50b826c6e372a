using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.Network.Logical.Data
{
    /// <summary>
    /// Network Message Type
    /// </summary>
    public class MessageType
    {
        /// <summary>
        /// Must match one of the TypeID constants for Deserialize to accept it.
        /// </summary>
        public ushort TypeID;

        public static MessageType Bare => new MessageType { TypeID = 0x0000 };

        /// <summary>
        /// Type identifiers of relays that carry no serialized message.
        /// </summary>
        public static class UniqueTypeID
        {
            /// <summary>
            /// A plain data relay; same as Bare, so it is delivered undecoded.
            /// </summary>
            public const ushort Generic = 0x0000;
        }

        public MessageType() { }

        public MessageType(ushort typeid)
        {
            TypeID = typeid;
        }

        /// <summary>
        /// Formats as four hex digits, for example 0x0104 as "MT(0x0104)".
        /// </summary>
        public override string ToString() =>
            "MT(0x" + TypeID.ToString("X4") + ")";
    }
}
