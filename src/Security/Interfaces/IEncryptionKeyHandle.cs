namespace Security.Interfaces
{
	/// <summary>
	/// A symmetric key that travels as a cryptogram for a recipient key.
	/// </summary>
	public interface IEncryptionKeyHandle : IEncryptionKeySecret
	{
		/// <summary>
		/// Takes the key from its cryptogram; returns the recipient key it was encrypted for.
		/// </summary>
		Key ImportCryptogram(byte[] data);
	}
}
