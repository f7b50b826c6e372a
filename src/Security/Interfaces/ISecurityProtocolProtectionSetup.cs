namespace Security.Interfaces
{
	/// <summary>
	/// A protocol protection that still takes its key.
	/// </summary>
	public interface ISecurityProtocolProtectionSetup : ISecurityProtocolProtection
	{
		/// <summary>
		/// Length of the key in bytes.
		/// </summary>
		int KeyLength { get; }

		void SetKey(object argument);
	}
}
