namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Marks a key store that is opened by label.
	/// </summary>
	public interface IKeyStoreInitializeLabel
	{
	}
}
