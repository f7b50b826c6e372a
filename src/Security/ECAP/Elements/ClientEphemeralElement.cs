/*
 * Carries the client's public key bytes, which the server loads into R1.
 */
namespace Security.ECAP.Elements;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.ClientEphemeralElement)]
internal class ClientEphemeralElement : PublicKeyElement
{
}
