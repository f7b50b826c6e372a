namespace Security.Interfaces
{
	/// <summary>
	/// Protects (encrypts and authenticates) protocol messages with a key.
	/// </summary>
	public interface ISecurityProtocolProtection
	{
		byte[] Protect(byte[] plain);

		byte[] UnProtect(byte[] enciphered);
	}
}
