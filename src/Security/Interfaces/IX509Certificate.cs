using Security.X500;

namespace Security.Interfaces
{
	/// <summary>
	/// An X.509 certificate.
	/// </summary>
	public interface IX509Certificate : ICertificate
	{
		DistinguishedName Subject { get; }
	}
}
