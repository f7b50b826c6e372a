namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Encrypts a key for a recipient key (r, c) and decrypts it again.
	/// </summary>
	public interface IKeyStoreEncryption
	{
		void EncryptKey(Key x, Key a, out byte[] r, out byte[] c);

		Key DecryptKey(Key a, byte[] r, byte[] c);
	}
}
