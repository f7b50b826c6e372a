/*
 * Opening client message; the server reads its ClientEphemeralElement and validates its elements.
 */
namespace Security.ECAP.Messages;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.Commitment)]
public class Commitment : Message
{
}
