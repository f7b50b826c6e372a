using System;
using System.Security.Cryptography.X509Certificates;
using Security.X509;
using Common;

namespace BRIVOTEC.Consensus.Client
{
	/// <summary>
	/// Describes a security context for use with client operations.
	/// </summary>
	public class ClientSecurityContext : IClientSecurityContext
	{
		private X509Certificate2 _cert;
		public string UserName { get; }
		public string KeyIdentifier { get; }

		/// <summary>
		/// ctor.
		/// </summary>
		public ClientSecurityContext(X509Certificate2 cert)
		{
			// UserName and KeyIdentifier are computed once here from the certificate, so they
			// describe the certificate given at construction for the life of the context.
			_cert = cert ?? throw new ArgumentNullException("cert");
			UserName = _cert.GetQualifiedUserName();
			KeyIdentifier = _cert.GetKeyIdentifier().ToBase32();
		}


		/// <summary>
		/// Returns the X509 certificate of this context.
		/// </summary>
		/// <returns>An X509Certificate2.</returns>
		public X509Certificate2 GetCertificate() => _cert;
	}
}
