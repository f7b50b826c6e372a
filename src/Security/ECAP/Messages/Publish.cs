/*
 * Message type with its own identifier; it carries only the inherited element list.
 */
namespace Security.ECAP.Messages;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.Publish)]
public class Publish : Message
{
}
