/*
 * Message that the server returns after a commitment, carrying its key and signature.
 */
namespace Security.ECAP.Messages;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.Challenge)]
public class Challenge : Message
{
}
