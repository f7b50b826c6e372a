using System;
using System.Security.Cryptography.X509Certificates;

using Security.Context;

namespace DRATAVEL.Security
{
	/// <summary>
	/// Resolves the security context of a certificate stored in the repository under its content
	/// key; the source gives the certificate where the cache does not hold it yet.
	/// </summary>
	public interface IRepositoryCertificateCache
	{
		ISecurityContext LookupContext (byte[] contentkey, Func<X509Certificate2> certsource);
	}
}
