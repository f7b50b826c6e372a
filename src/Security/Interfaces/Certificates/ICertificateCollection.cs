namespace Security.Interfaces.Certificates
{
	/// <summary>
	/// Certificates at hand.
	/// </summary>
	public interface ICertificateCollection
	{
		ICertificate[] GetCertificates();

		/// <summary>
		/// Certificates issued by one of the given certificate authority key identifiers.
		/// </summary>
		ICertificate[] LookupByCA(byte[][] ids);
	}
}
