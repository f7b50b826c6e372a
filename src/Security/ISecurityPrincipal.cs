using System;

namespace Security
{
	/// <summary>
	/// A security principal: a name, the identifier of its key and its certificate (null for
	/// the anonymous principal); its operations are offered as services.
	/// </summary>
	public interface ISecurityPrincipal : IServiceProvider
	{
		string Name { get; }

		string KeyID { get; }

		/// <summary>
		/// Gets whether the name is vouched for by a trusted issuer.
		/// </summary>
		bool IsTrustedName { get; }

		ICertificate Certificate { get; }
	}
}
