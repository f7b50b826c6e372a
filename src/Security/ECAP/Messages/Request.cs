/*
 * Message that moves a waiting server into the credential Status exchange.
 */
namespace Security.ECAP.Messages;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.Request)]
public class Request : Message
{
}
