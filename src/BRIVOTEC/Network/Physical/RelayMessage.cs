using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Physical
{
    /// <summary>
    /// A message whose content travels as a stream (Body) on a logical channel. A typed relay
    /// wraps a serialized message of a registered type and is decoded at its destination; any
    /// other relay is delivered as it is.
    /// </summary>
    public class RelayMessage : Message
    {
        public MessageType Type;

        public long Session;

        public RelaySetupData Setup;

        /// <summary>
        /// The adapter through which the message arrived.
        /// </summary>
        public NetworkAddress Via;

        public RelayStream Body { get; }

        /// <summary>
        /// A serializer is registered for the type, so the body decodes to a message.
        /// </summary>
        public bool IsTyped => Type != null && Type.TypeID != 0 && MessageTypeRegistry.Instance.Lookup(Type.TypeID) != null;

        public bool IsBodyComplete => !Body.CanWrite;

        public RelayMessage()
            : this((RelayStream)null)
        {
        }

        /// <summary>
        /// A null body gets a new, empty one.
        /// </summary>
        public RelayMessage(RelayStream body)
        {
            Body = body ?? new RelayStream();
            Type = MessageType.Bare;
        }

        /// <summary>
        /// Wraps a message serialized into body; the header fields are the message's.
        /// </summary>
        public RelayMessage(Message message, RelayStream body, MessageType type)
            : this(body)
        {
            Type = type;
            Sender = message.Sender;
            Recipient = message.Recipient;
            Timestamp = message.Timestamp;
            RequestTimestamp = message.RequestTimestamp;
            Hop = message.Hop;
            AuthenticationData = message.AuthenticationData;
        }

        /// <summary>
        /// A response goes back to the sender, answers the request's timestamp, and keeps its
        /// type and session.
        /// </summary>
        public static RelayMessage CreateResponse(RelayMessage request)
        {
            var response = new RelayMessage((RelayStream)null);
            response.Sender = request.Recipient;
            response.Recipient = request.Sender;
            response.RequestTimestamp = request.Timestamp;
            response.Type = request.Type;
            response.Session = request.Session;
            return response;
        }

        public override string ToString() => base.ToString() + "[" + Type + "]";
    }
}
