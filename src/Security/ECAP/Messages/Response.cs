/*
 * Final client message; the server validates it against S2 and then issues a Ticket.
 */
namespace Security.ECAP.Messages;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.Response)]
public class Response : Message
{
}
