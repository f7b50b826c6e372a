/*
 * Pairs a certificate's numeric ID with its key identifier.
 */
using Security;

namespace DRATAVEL.Data
{
	public class CertificateStatus
	{
		public int CertificateID;
		public string KeyIdentifier;

		public CertificateStatus()
		{ }
	}
}
