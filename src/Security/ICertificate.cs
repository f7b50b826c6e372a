using System;

namespace Security
{
	/// <summary>
	/// A certificate of a principal; its key and validation are offered as services
	/// (ICertificateKey, ICertificateValidation).
	/// </summary>
	public interface ICertificate : IServiceProvider
	{
		/// <summary>
		/// Gets the user principal name the certificate is issued to.
		/// </summary>
		string UPN { get; }

		/// <summary>
		/// Returns the encoded certificate.
		/// </summary>
		byte[] GetBytes();
	}
}
