using System;

namespace Security.Interfaces
{
	/// <summary>
	/// Creates the principal a certificate names.
	/// </summary>
	public interface ISecurityPrincipalFactory
	{
		ISecurityPrincipal CreatePrincipal(IServiceProvider sp, ICertificate certificate);
	}
}
