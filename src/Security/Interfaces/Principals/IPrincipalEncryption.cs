namespace Security.Interfaces.Principals
{
	/// <summary>
	/// Encrypts a secret key for a recipient key, and decrypts secrets encrypted for the
	/// principal.
	/// </summary>
	public interface IPrincipalEncryption
	{
		/// <summary>
		/// Returns the check value; the ephemeral key and the encrypted secret are given out.
		/// </summary>
		byte[] CreateKeyCryptogram(Key secret, Key recipient, out byte[] ephemeral, out byte[] encrypted);

		Key DecryptEncryptionContextSecret(byte[] ephemeral, byte[] encrypted, out byte[] check, out byte[] tweak);
	}
}
