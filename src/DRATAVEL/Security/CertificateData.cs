using System.Security.Cryptography.X509Certificates;

namespace DRATAVEL.Security
{
	/// <summary>
	/// Container class for x509 (and other) certificate data.
	/// </summary>
	/// 
	public class CertificateData
	{
		/// <summary>
		/// Distinctive type designator [in this case "X.509"] for the certificate.
		/// </summary>
		/// 
		public string CertificateType;

		/// <summary>
		/// Binary-encoded representation suitable for CertificateType.
		/// </summary>
		/// 
		public byte[] Encoded;

		public string KeyIdentifier;

		public string UserName;
	}
}
