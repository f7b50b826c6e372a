namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Marks a key persistence state in which the key is being loaded from the catalog.
	/// </summary>
	public interface IKeyStateLoading
	{
	}
}
