using System;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.Network.Logical.Serialization
{
/// <summary>
/// A serialization of network messages.
/// </summary>
public static class MessageSerialization
{
    //------------------------------------------------------------<MESSAGE SERIALIZATION>    
    /// <summary>
    /// Converts a message to a wrapper.
    /// </summary>   
    public static RelayMessage SerializeMessage(Message message)
    {   RelayMessage wrapper = (message as RelayMessage)?? NetworkMessageFactory.CreateRelayMessage(message);
        // A message that is already a relay wrapper is returned as is, not wrapped again.
        return wrapper;
    }

    /// <summary>
    /// Converts a serialized wrapper back to message.
    /// </summary>
    /// <param name="argument">Serialized message</param>
    public static Message DeserializeMessage(RelayMessage argument)
    {   IMessageSerializer serializer = SelectSerializer(argument.Type);
        Message message;
        // leaveOpen keeps the relay body usable after the reader is disposed.
        using (var reader = new MessageReader(argument.Body, leaveOpen: true))        
        {   message = serializer.Deserialize(argument.Type, reader);
        }
        // These header fields come from the wrapper and overwrite anything the serializer set.
        message.Sender = argument.Sender;
        message.Recipient = argument.Recipient;
        message.Timestamp = argument.Timestamp;
        message.RequestTimestamp = argument.RequestTimestamp;
        message.AuthenticationData = argument.AuthenticationData;
        message.Hop = argument.Hop;
        return message;
    }

    /// <summary>
    /// Serializes the message to a relay stream.
    /// </summary>
    public static RelayStream SerializeToStream(Message message)
    {   IMessageSerializer serializer = SelectSerializer(message);
        RelayStream result = new RelayStream();
        // The writer must be disposed before Flush so its buffered output reaches the stream;
        // leaveOpen keeps the stream for the caller.
        using (var writer = new MessageWriter(result, leaveOpen: true))
        {   serializer.Serialize(writer, message);
        }
        result.Flush();
        return result;
    }

    /// <summary>
    /// Selects a serializer based on encoded value.
    /// </summary>
    public static IMessageSerializer SelectSerializer(Message message) => SelectSerializer(MessageClass.GetMessageType(message));

    /// <summary>
    /// Selects a serializer based on encoded value.
    /// </summary>
    public static IMessageSerializer SelectSerializer(MessageType mt)
    {   IMessageSerializer serializer = null;
        // The registry maps a type id to a serializer type; a new instance is created on every
        // call.
        var serializertype = MessageTypeRegistry.Instance.Lookup(mt.TypeID);
        if (serializertype != null) serializer = (IMessageSerializer) Activator.CreateInstance(serializertype);
        // Unregistered type ids fail here, e.g. id 0x1A shows as "0x001A".
        if (serializer == null) throw new NotSupportedException($"E3988-02: serializer for typeid 0x{mt.TypeID:X4} was not found.");
        return serializer;
    }
    //------------------------------------------------------------</MESSAGE SERIALIZATION>
}
}
