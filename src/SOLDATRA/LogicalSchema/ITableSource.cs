using System.Collections.Generic;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ITableSource.
	/// </summary>
	public interface ITableSource
	{
		IEnumerable<ITableAlias> Tables { get; }
		ICondition GetConditions();
	}
}
