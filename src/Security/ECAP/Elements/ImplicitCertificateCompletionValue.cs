/*
 * A SignatureElement with its own serialization identifier, holding raw bytes in RawData.
 */
namespace Security.ECAP.Elements;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.ImplicitCertificateCompletionValue)]
internal class ImplicitCertificateCompletionValue : SignatureElement
{
}
