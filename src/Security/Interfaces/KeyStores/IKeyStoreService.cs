namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Marks an interface of key store operations that can be reached as a service, locally or
	/// through a remote proxy.
	/// </summary>
	public interface IKeyStoreService
	{
	}
}
