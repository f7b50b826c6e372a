using System;

namespace Security.Interfaces.Certificates
{
	/// <summary>
	/// Validates a certificate against the key stores and certificates a service provider offers.
	/// </summary>
	public interface ICertificateValidation
	{
		/// <summary>
		/// Returns the keys of the certificate chain; throws when the certificate is not valid.
		/// </summary>
		Key[] Validate(IServiceProvider sp);
	}
}
