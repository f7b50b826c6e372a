namespace Security
{
	/// <summary>
	/// A password authentication context: Opaque identifies one login to one host, bundled with the
	/// login profile (Base32 text).
	/// </summary>
	public interface IPasswordAuthenticationContext
	{
		string Opaque { get; }
	}
}
