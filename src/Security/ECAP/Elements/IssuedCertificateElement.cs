/*
 * Carries encoded certificate bytes as field 1. The parameterless constructor leaves them null,
 * while the other stores the buffer it is given.
 */
namespace Security.ECAP.Elements;

using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.IssuedCertificate)]
internal class IssuedCertificateElement : Element
{
    [BERSerialization(1)]
    public byte[] EncodedCertificate;

    public IssuedCertificateElement()
    {
    }

    public IssuedCertificateElement(byte[] buffer)
    {
        this.EncodedCertificate = buffer;
    }
}
