/*
 * List of column names that starts empty or copies an existing sequence.
 */
using System.Collections.Generic;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Queries
{
	internal class ColumnNameList : List<IColumnName>
	{
		public ColumnNameList() {}

		public ColumnNameList(IEnumerable<IColumnName> names) : base(names) {}
	}
}
