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
