using SOLDATRA.Language.Relations;
using SOLDATRA.LogicalSchema;
using SOLDATRA.QueryPlanning;

namespace SOLDATRA.Language.Queries
{
	/// <summary>
	/// A column of a query table, the kind of search it allows and, for a relation, the operator
	/// (as read with the column on the left) and the value on the other side. An ORDER BY entry
	/// gives an argument with an ordering kind and no value.
	/// </summary>
	internal class SearchArgument : ISearchArgument
	{
		public IQueryColumn Column { get; }

		public ArgumentKind Kind { get; }

		public IOperator Operator { get; }

		public object Value { get; }

		public object Origin { get; }

		public SearchArgument(IQueryColumn column, Bucket value, ArgumentKind kind, IOperator op, object origin)
		{
			Column = column;
			Value = value;
			Kind = kind;
			Operator = op;
			Origin = origin;
		}

		public SearchArgument(IQueryColumn column, SortOrder order, int position)
		{
			Column = column;
			var kind = order == SortOrder.Descending ? (OrderingArgumentKind)new DescendingOrderingArgument() : new AscendingOrderingArgument();
			kind.Position = position;
			Kind = kind;
		}

		/// <summary>
		/// The relation an index search must hold for while it scans: the column against the value
		/// with the operator the kind widens it to. Null for ordering arguments.
		/// </summary>
		public object BoundaryCondition
		{
			get
			{
				if (!(Kind is SearchArgumentKind) || !(Value is Bucket value) || !(Column is Bucket column)) return null;
				return new BinaryRelation(column, value, Kind.GetBoundaryOperator(Operator));
			}
		}

		public override string ToString() => Column?.Name + " " + Kind + (Value != null ? " " + Value : "");
	}
}
