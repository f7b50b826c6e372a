using Security.Interfaces.KeyStores;

namespace Security
{
	/// <summary>
	/// An open key store with its key agreement, attribute and information operations at hand;
	/// the other operation interfaces are reached through GetService.
	/// </summary>
	public interface IKeyStore : IKeyStoreProvider, IKeyStoreSecret, IKeyStoreAttributes, IKeyStoreInfo
	{
	}
}
