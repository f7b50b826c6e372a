namespace Security.Context
{
	/// <summary>
	/// The security identity a component acts with: a user name backed by a key and its
	/// certificate (a PFX credential or a self-signed ECIC certificate).
	/// </summary>
	public interface ISecurityContext
	{
		/// <summary>
		/// Gets the user name of the identity.
		/// </summary>
		string UserName { get; }

		/// <summary>
		/// Gets the identifier of the key.
		/// </summary>
		string KeyIdentifier { get; }

		/// <summary>
		/// Gets the identifier of the certificate.
		/// </summary>
		string CertificateIdentifier { get; }

		/// <summary>
		/// Gets the common name the certificate is issued to.
		/// </summary>
		string CommonName { get; }

		/// <summary>
		/// Gets how the key is protected on the device (for example "password"), or null.
		/// </summary>
		string DeviceProtectionMethod { get; }

		bool HasPrivateKey { get; }

		bool IsExportable { get; }

		bool IsSelfSigned { get; }

		/// <summary>
		/// Gets whether the user name is vouched for by a trusted issuer.
		/// </summary>
		bool IsTrustedName { get; }

		/// <summary>
		/// Returns the certificate in the given format.
		/// </summary>
		object GetCertificate(string format);

		void SetAttribute(string key, object value);

		object GetAttribute(string key);
	}
}
