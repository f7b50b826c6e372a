/*
 * Server reply to a Request, holding one protected element list.
 */
namespace Security.ECAP.Messages;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.Status)]
public class Status : Message
{
}
