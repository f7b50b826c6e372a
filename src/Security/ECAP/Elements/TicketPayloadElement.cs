/*
 * Carries ticket payload bytes, which the server places protected inside a Ticket.
 */
namespace Security.ECAP.Elements;

using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.TicketPayloadElement)]
internal class TicketPayloadElement : Element
{
    [BERSerialization(1)]
    public byte[] Payload;
}
