/*
 * Writes messages to a MessageWriter and reads them back. Deserialize receives the MessageType
 * along with the reader.
 */
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Serialization;

namespace BRIVOTEC.Network.Abstract
{
    public interface IMessageSerializer
    {
        void Serialize(MessageWriter writer, Message message);
        Message Deserialize(MessageType type, MessageReader reader);
    }
}
