using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IColumnName.
	/// </summary>
	public interface IColumnName
	{
		string Name { get; }
		SortOrder Order { get; }
		bool MatchName(string name);
	}
}
