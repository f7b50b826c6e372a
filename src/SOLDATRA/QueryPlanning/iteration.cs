/*
 * Holds the state of one nested-iteration level: the table scanned, the pivot used (null for a
 * plain scan), its cursor, labels, row estimate, and the conditions from the index boundary and
 * from the query. Derived flags read the table's join type, the quantification settings of its
 * origin, and the pivot's uniqueness.
 */
using System.Linq;
using Common;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Language.Statements;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Cursor;

namespace SOLDATRA.QueryPlanning {
    // Join iterator node.
    internal abstract class Iteration {
        public IVariable CounterVariable;
        public ITableAlias Table { get; set; }
        public IPivot Pivot { get; set; }
        public double EstimatedRowCount { get; set; }
        public CursorOpen Cursor { get; set; }
        public Label ContinueLabel { get; set; }
        public Label ScanComplete { get; set; }

        #region Condition generated from the index search
        public AllCondition BoundaryCondition { get; set; }
        #endregion

        // Generated from the query.
        public AllCondition ApplicableConditions { get; set; }

        public bool IsOuter => (this.Table.JoinType == JoinType.Outer);
        public bool IsQuantified => (this.Table.Origin as DataStatement)?.IsQuantified ?? false;
        public IVariable QuantificationResult => (Table.Origin as DataStatement)?.QuantificationResult;
        /// <summary>
        /// A plain scan has no pivot, so it never counts as unique, even on a keyed table.
        /// </summary>
        public bool IsUnique => Pivot?.IsUnique ?? false;
    }
}
