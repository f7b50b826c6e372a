namespace Security.Interfaces.Certificates
{
	/// <summary>
	/// Builds X.509 certificates for a user principal name, and loads encoded ones.
	/// </summary>
	public interface IX509CertificateBuilder
	{
		string UPN { get; set; }

		IX509Certificate Create();

		IX509Certificate Load(byte[] encoded);
	}
}
