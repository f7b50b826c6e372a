using SOLDATRA.QueryPlanning;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// What a condition or an ordering tells the planner about one column.
	/// </summary>
	public interface ISearchArgument
	{
		IQueryColumn Column { get; }
		ArgumentKind Kind { get; }
		object Value { get; }
		object Origin { get; }
		object BoundaryCondition { get; }
	}
}
