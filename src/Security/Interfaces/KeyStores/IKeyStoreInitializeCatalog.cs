namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Marks a key store that keeps its keys in a catalog.
	/// </summary>
	public interface IKeyStoreInitializeCatalog
	{
	}
}
