using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.QueryPlanning.Plans {
    /// <summary>
    /// The first step of a plan: one loop a table, nested in the order the tables were added.
    /// Conditions are kept before the loops, at each loop, and after the innermost loop.
    /// </summary>
    internal class NestedIteration : Plan {
        private readonly List<Iteration> _entries = new List<Iteration>();

        public override Plan PreviousStep => null;

        public IEnumerable<Iteration> Entries => _entries;

        public AllCondition BeforeCondition { get; set; }

        public AllCondition RemainingConditions { get; set; }

        /// <summary>
        /// Adds the next inner loop: a full scan without a pivot, a key lookup on a unique pivot,
        /// and a range scan otherwise.
        /// </summary>
        public Iteration AddScan(ITableAlias table, IPivot pivot) {
            Iteration step;
            if (pivot == null)
                step = new FullScan();
            else if (pivot.IsUnique)
                step = new IndexKeyLookup();
            else
                step = new IndexRangeScan();
            step.Table = table;
            step.Pivot = pivot;
            step.EstimatedRowCount = (pivot?.IsUnique ?? false) ? 1 : table.EstimatedRowCount;
            _entries.Add(step);
            return step;
        }

        /// <summary>
        /// The loop over the given table, or null when the table is not in this plan.
        /// </summary>
        public Iteration QueryScan(ITableAlias table) {
            return _entries.FirstOrDefault(e => e.Table == table);
        }

        public override string ToDebugString() {
            var sb = new StringBuilder();
            sb.Append("NestedIteration(");
            sb.Append(string.Join(", ", _entries.Select(e => e.GetType().Name + " " + e.Table?.Name)));
            sb.Append(")");
            return sb.ToString();
        }
    }
}
