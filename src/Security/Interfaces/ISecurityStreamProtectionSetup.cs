namespace Security.Interfaces
{
	/// <summary>
	/// A stream protection that still takes its key.
	/// </summary>
	public interface ISecurityStreamProtectionSetup : ISecurityStreamProtection
	{
		/// <summary>
		/// Length of the key in bytes.
		/// </summary>
		int KeyLength { get; }

		void SetKey(object argument);
	}
}
