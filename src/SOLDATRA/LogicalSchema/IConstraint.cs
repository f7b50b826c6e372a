using System.Collections.Generic;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IConstraint.
	/// </summary>
	public interface IConstraint : ICatalogObject
	{
		bool MatchAnyColumn(string name);
		IEnumerable<IColumnName> LeafColumns { get; }
		IReadOnlyList<IColumnName> Columns { get; }
		ITableDefinition Table { get; }
		IRecordLayout LeafRecord { get; set; }
		IRecordLayout NonLeafRecord { get; set; }
		int IndexNumber { get; }
		void AddObject(object argument);
		void AddToTable(ITableDefinition table,int indexnumber);
	}
}
