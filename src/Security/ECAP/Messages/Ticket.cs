/*
 * Last server message, either empty or holding one protected payload element.
 */
namespace Security.ECAP.Messages;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.Ticket)]
public class Ticket : Message
{
}
