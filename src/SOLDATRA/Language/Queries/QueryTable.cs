using System.Collections.Generic;
using System.Linq;
using SOLDATRA.LogicalSchema;
using SOLDATRA.QueryPlanning;

namespace SOLDATRA.Language.Queries
{
	/// <summary>
	/// A table alias as the planner sees it: the search arguments on its columns and the pivots
	/// (index access paths) they allow.
	/// </summary>
	internal class QueryTable : IQueryTable
	{
		private readonly List<ISearchArgument> _arguments = new List<ISearchArgument>();

		public ITableAlias Alias { get; }

		public QueryTable(ITableAlias alias)
		{
			Alias = alias;
		}

		public void AddSearchArgument(ISearchArgument sarg)
		{
			if (!_arguments.Contains(sarg)) _arguments.Add(sarg);
		}

		/// <summary>
		/// One pivot for each index whose leading column has a search argument: key arguments on
		/// the following columns extend it, and the first bound argument ends it. The direction
		/// comes from the arguments' kinds; the order match counts the ORDER BY entries the index
		/// delivers in order.
		/// </summary>
		public IEnumerable<IPivot> GetPivots()
		{
			var table = Alias.Table;
			if (table == null) yield break;
			var indexes = new[] { table.PrimaryKey }.Concat(table.Indexes ?? Enumerable.Empty<IConstraint>())
				.Where(i => i != null && 0 < i.Columns.Count).Distinct();
			// Only a value that can be had before this table's loop (a constant, a variable, a
			// column of a table already selected) can position its cursor.
			var searches = _arguments.Where(a => a.Kind is SearchArgumentKind && ((Bucket)a.Value).IsConstant).ToList();
			var orderings = _arguments.Where(a => a.Kind is OrderingArgumentKind)
				.OrderBy(a => ((OrderingArgumentKind)a.Kind).Position).ToList();

			foreach (var index in indexes)
			{
				var first = Best(searches.Where(a => index.Columns[0].MatchName(a.Column.Name)));
				if (first == null) continue;
				var pivot = new Pivot(first, index);
				var last = first;
				while (last.Kind is KeyArgument)
				{
					var next = Best(searches.Where(a => !pivot.SearchArguments.Contains(a) && pivot.GetNextIndexColumn(a) != null));
					if (next == null) break;
					pivot.AddNextColumn(next);
					last = next;
				}

				var direction = CursorDirection.none;
				int j = 0;
				foreach (var a in pivot.SearchArguments)
				{
					if (!a.Kind.GetCursorDirection(ref direction, index.Columns[j++].Order)) break;
				}
				pivot.Direction = direction == CursorDirection.none ? CursorDirection.Forward : direction;

				int match = 0;
				foreach (var o in orderings)
				{
					if (match < index.Columns.Count && index.Columns[match].MatchName(o.Column.Name)
						&& ((OrderingArgumentKind)o.Kind).IsCompatible(index.Columns[match].Order)) match++;
					else break;
				}
				pivot.SetOrderMatch(match);
				yield return pivot;
			}
		}

		/// <summary>
		/// A key argument before a bound one.
		/// </summary>
		private static ISearchArgument Best(IEnumerable<ISearchArgument> candidates)
		{
			return candidates.OrderByDescending(a => a.Kind is KeyArgument ? 1 : 0).FirstOrDefault();
		}
	}
}
