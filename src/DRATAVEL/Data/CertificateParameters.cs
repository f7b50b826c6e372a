/*
 * Groups certificate data sent with a request: key identifier, type, content and content key, user
 * name, public key info, algorithm OID, key size and a trusted-name flag. Every field starts as
 * null, zero or false, and AuthRequestParameters derives from this class.
 */
using Serialization.OBTANOR;

namespace DRATAVEL.Data
{
	public class CertificateParameters
	{
		public string KeyIdentifier = null;
		public string CertificateType = null;
		public byte[] CertificateContentKey = null;
		public byte[] CertificateContent = null;
		public string UserName = null;
		public byte[] PublicKeyInfo = null;
		public string AlgorithmOID = null;
		public int KeyBitSize = 0;
		public bool IsTrustedName = false;

		public CertificateParameters() { }
	}
}
