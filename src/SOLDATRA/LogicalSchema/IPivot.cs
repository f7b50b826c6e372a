using System.Collections.Generic;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IPivot.
	/// </summary>
	public interface IPivot
	{
		IConstraint Index { get; }
		ITableAlias Table { get; }
		IEnumerable<object> Values { get; }
		double Selectivity { get; }
		bool IsUnique { get; }
		IEnumerable<ISearchArgument> SearchArguments { get; }
		CursorDirection Direction { get; set; }
		int ColumnCount { get; }
		string ToDebugString();
	}
}
