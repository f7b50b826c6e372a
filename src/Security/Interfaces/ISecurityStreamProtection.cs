using System.IO;

namespace Security.Interfaces
{
	/// <summary>
	/// Protects streams: Protect returns the protected form of the input, UnProtect the plain form.
	/// </summary>
	public interface ISecurityStreamProtection
	{
		Stream Protect(Stream input, StreamProtectOptions options = null);

		Stream UnProtect(Stream input, StreamProtectOptions options = null);
	}
}
