using System;
using System.Collections.Generic;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Load;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Records;
using SOLDATRA.DataTypes.Abstract;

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
