/*
 * Carries an encoded certificate; the server fills one from its local principal and skips it when
 * reading a Response.
 */
namespace Security.ECAP.Elements;

using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.Certificate)]
internal class CertificateElement : Element
{
    [BERSerialization(1)]
    public byte[] EncodedCertificate;

    public CertificateElement()
    {
    }

    public CertificateElement(byte[] buffer)
    {
        this.EncodedCertificate = buffer;
    }
}
