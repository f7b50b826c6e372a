/*
 * Certificate method tagged for BER protocol serialization with the
 * EcicP256Sha256CertificateMethod identifier; it adds no members.
 */
using Security.Serialization;

namespace Security.Methods
{
	[BERProtocolSerialization(SecuritySerializationIdentifier.EcicP256Sha256CertificateMethod)]
    public class EcicP256Sha256CertificateMethod : ECICertificateMethod
	{
		public EcicP256Sha256CertificateMethod() : base()
		{
		}
	}
}
