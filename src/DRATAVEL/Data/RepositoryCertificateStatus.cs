/*
 * Pairs a certificate's raw bytes with its purpose string.
 */
using Security;

namespace DRATAVEL.Data
{
	public class RepositoryCertificateStatus
	{
		public string Purpose;
		public byte[] Certificate;

		public RepositoryCertificateStatus()
		{ }
	}
}
