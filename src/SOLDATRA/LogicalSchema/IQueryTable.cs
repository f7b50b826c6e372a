using System.Collections.Generic;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// A table alias with the search arguments on its columns, as the planner chooses among its
	/// indexes.
	/// </summary>
	public interface IQueryTable
	{
		ITableAlias Alias { get; }
		void AddSearchArgument(ISearchArgument sarg);
		IEnumerable<IPivot> GetPivots();
	}
}
