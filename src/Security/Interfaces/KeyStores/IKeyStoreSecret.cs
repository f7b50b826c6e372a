namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Key agreement: ephemeral and labelled static keys, shared secrets and session keys.
	/// </summary>
	public interface IKeyStoreSecret
	{
		Key CreateEphemeral();

		Key CreateStatic(string label);

		Key CalculateSecret(Key self, Key peer);

		byte[] DeriveSessionKey(Key seph, byte[] tweak = null);
	}
}
