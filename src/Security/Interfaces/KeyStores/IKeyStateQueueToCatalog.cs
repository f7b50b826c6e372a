namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Marks a key persistence state whose change is queued for the catalog (insert or delete).
	/// </summary>
	public interface IKeyStateQueueToCatalog
	{
	}
}
