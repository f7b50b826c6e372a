namespace DORLERIA.Security.Abstract
{
	using System.Collections.Generic;
	using System.Security.Cryptography.X509Certificates;

	/// <summary>
	/// Knows the trusted root certificates, and the cache of intermediate certificates met on the way.
	/// </summary>
	public interface ICertificateTrustManager
	{
		ICertificateCache Cache { get; }

		IEnumerable<X509Certificate2> RootCertificates { get; }

		/// <summary>
		/// The trusted roots whose subject is <paramref name="dn"/>; empty when there is none.
		/// </summary>
		IEnumerable<X509Certificate2> TryGetRootCertificate( X500DistinguishedName dn );

		bool IsRootCertificate( X509Certificate2 cert );
	}
}
