namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// What a key store holds.
	/// </summary>
	public interface IKeyStoreInfo
	{
		KeyInfo[] GetKeyInfos();

		KeyInfo GetKeyInfo(Key key);

		Key[] GetKeysWithAttribute(KeyAttribute attr);
	}
}
