using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Abstract
{
	/// <summary>
	/// An element that a catalog numbers as it is added (a schema).
	/// </summary>
	public interface ISQLCatalogElement
	{
		void AddToCatalog(ICatalog catalog, int id);
	}
}
