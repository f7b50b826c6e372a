namespace Security.Interfaces
{
	/// <summary>
	/// Symmetric key material held in memory (for example derived from a password).
	/// </summary>
	public interface IEncryptionKeyData : IEncryptionKeySecret
	{
	}
}
