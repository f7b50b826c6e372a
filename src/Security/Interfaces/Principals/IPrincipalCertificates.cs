namespace Security.Interfaces.Principals
{
	/// <summary>
	/// Turns an encoded certificate into the principal it names.
	/// </summary>
	public interface IPrincipalCertificates
	{
		ISecurityPrincipal LoadCertificate(byte[] data, object context);
	}
}
