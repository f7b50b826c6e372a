namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Opens key stores by label and keeps them open until unloaded.
	/// </summary>
	public interface IKeyStoreManager
	{
		IKeyStoreProvider Lookup(string label, bool create = true, object password = null);

		void Unload(IKeyStoreProvider store);
	}
}
