namespace Security.Interfaces.Certificates
{
	/// <summary>
	/// The key a certificate certifies.
	/// </summary>
	public interface ICertificateKey
	{
		Key GetKey();
	}
}
