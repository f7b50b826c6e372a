/*
 * Holds signature bytes; the server places S2 in one at the end of a Challenge.
 */
namespace Security.ECAP.Elements;

using Security.Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.ImplicitSignature)]
internal class ImplicitSignature : SignatureElement
{
}
