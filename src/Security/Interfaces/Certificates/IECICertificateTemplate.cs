using System;

namespace Security.Interfaces.Certificates
{
	/// <summary>
	/// An ECIC certificate as loaded from its encoding, before it is received, validated and
	/// accepted into a key store.
	/// </summary>
	public interface IECICertificateTemplate : IECICertificate
	{
		/// <summary>
		/// Gets how far the certificate has come (loaded, validated, accepted); for diagnostics.
		/// </summary>
		object Disposition { get; }

		/// <summary>
		/// Completes the private key of a certificate issued to the key store from the request
		/// secret alpha and the issuer's value s; returns the private key.
		/// </summary>
		Key ReceiveCertificate(IServiceProvider keystore, Key alpha, byte[] s);

		/// <summary>
		/// Validates the certificate chain; returns the keys of the chain.
		/// </summary>
		Key[] Validate(IServiceProvider sp);

		/// <summary>
		/// Stores the certificate with its private key in the key store.
		/// </summary>
		void Accept(IServiceProvider keystore, Key privatekey);
	}
}
