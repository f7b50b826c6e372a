namespace DORLERIA.Security.Abstract
{
	using System.Collections.Generic;
	using System.Security.Cryptography.X509Certificates;

	/// <summary>
	/// The certificates a chain builder may draw issuers from, and the roots it may end at.
	/// </summary>
	public interface ICertificateStore
	{
		IEnumerable<X509Certificate2> FindIssuers( X509Certificate2 cert );

		bool IsTrustedRoot( X509Certificate2 cert );
	}
}
