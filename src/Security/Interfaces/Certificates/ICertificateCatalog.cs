namespace Security.Interfaces.Certificates
{
	/// <summary>
	/// Stores certificates.
	/// </summary>
	public interface ICertificateCatalog
	{
		void RegisterCertificate(ICertificate certificate, object source);

		void InvalidateCertificates();
	}
}
