using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ICatalogObject.
	/// </summary>
	public interface ICatalogObject
	{
		string Name { get; }
	}
}
