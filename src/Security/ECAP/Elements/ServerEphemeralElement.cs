/*
 * Carries the server's ephemeral key bytes, sent unprotected at the start of a Challenge.
 */
namespace Security.ECAP.Elements;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.ServerEphemeralElement)]
internal class ServerEphemeralElement : PublicKeyElement
{
}
