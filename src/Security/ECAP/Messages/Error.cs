/*
 * Message type with its own serialization identifier and only the inherited element list.
 */
namespace Security.ECAP.Messages;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.Error)]
public class Error : Message
{
}
