namespace Security.Interfaces
{
	/// <summary>
	/// Where key store catalogs are kept (file, memory, database).
	/// </summary>
	public interface ISecurityStorage
	{
		ICatalog OpenCatalog(object datasource);
	}
}
