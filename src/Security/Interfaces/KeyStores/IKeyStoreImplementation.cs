namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Marks a key store implementation (as opposed to a proxy of a remote one).
	/// </summary>
	public interface IKeyStoreImplementation
	{
	}
}
