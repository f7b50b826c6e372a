namespace DORLERIA.Security.Abstract
{
	using System.Collections.Generic;
	using System.Security.Cryptography.X509Certificates;

	/// <summary>
	/// Keeps certificates met during chain building (AIA fetches, peers), looked up by subject name.
	/// </summary>
	public interface ICertificateCache
	{
		void AddToCache( IEnumerable<X509Certificate2> certs );

		IEnumerable<X509Certificate2> LookupBySubjectName( X500DistinguishedName dn );

		void Clear();
	}
}
