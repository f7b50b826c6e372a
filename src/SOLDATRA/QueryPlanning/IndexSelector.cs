/*
 * Builds a query execution plan from the tables, table sources, condition buckets, grouping and
 * ordering handed in through the chained With* calls. Reading Plan runs ValidatePlan, which reads
 * Tables; Tables reads SearchArguments and attaches each search argument to its column's query
 * table. The plan is a nested iteration built greedily: each pass adds one selectable table,
 * through its most selective pivot or else a scan. The iteration is then wrapped in an aggregation
 * step and then a sort step as needed. Only WithTables and WithSources reset the cached lazy
 * values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Common;
using SOLDATRA.Diagnostics;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.DQL;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.QueryPlanning.Plans;

namespace SOLDATRA.QueryPlanning
{
    internal class IndexSelector
    {
        /// <summary>
        /// The lazy fields are replaced together by Invalidate, so each one is computed at most
        /// once between resets.
        /// </summary>
        private Lazy<Plan> _plan;
        private Lazy<IQueryTable[]> _tables;
        private Lazy<ISearchArgument[]> _searcharguments;
        private readonly List<ITableAlias> _giventables;
        /// <summary>
        /// Collects the buckets passed to WithCondition; it is built from a null bucket sequence
        /// and filled only through AddRelation.
        /// </summary>
        private readonly AllCondition _givenconditions;
        private Lazy<OrderingColumns> _orderingcolumns;
        private readonly List<ITableSource> _sources;
        private Lazy<bool> _isgroupingrequired;
        private Lazy<AllCondition> _condition;
        private OrderingExpression _ordering;
        private GroupingExpression _grouping;

        protected AllCondition Condition => _condition.Value;
        protected bool IsGroupingRequired => _isgroupingrequired.Value;
        /// <summary>
        /// OrderingColumns shrinks as ValidatePlan removes the columns delivered by chosen index
        /// scans, so after the plan is built this is true only for ordering no scan satisfies.
        /// </summary>
        protected bool IsSortingRequired => 0 < this.OrderingColumns.Count;
        public Plan Plan => _plan.Value;
        protected ISearchArgument[] SearchArguments => _searcharguments.Value;
        protected IQueryTable[] Tables => _tables.Value;
        protected OrderingColumns OrderingColumns => _orderingcolumns.Value;

        public IndexSelector() {
            _giventables = new List<ITableAlias>();
            _givenconditions = new AllCondition((IEnumerable<Bucket>)null);
            _sources = new List<ITableSource>();
            // The lazy fields must exist before any property is read, so the constructor creates
            // them here.
            Invalidate();
        }

        protected bool ShowPivots => false;

        /// <summary>
        /// Calls exist only in builds defining VERBOSE; otherwise the call and its argument
        /// evaluation are removed.
        /// </summary>
        [Conditional("VERBOSE")]
        protected void Trace(string message, params object[] data) {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", GetType().Name, message).WithData(data).Submit();
        }

        /// <summary>
        /// Kept only in DEBUG builds; the message is logged only when condition is true.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data) {
            if (condition) {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", GetType().Name, message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// Appends rather than replaces, so repeated calls accumulate tables; Invalidate makes the
        /// next Plan read recompute everything.
        /// </summary>
        public IndexSelector WithTables(IEnumerable<ITableAlias> tables) {
            _giventables.AddRange(tables);
            Invalidate();
            return this;
        }

        public IndexSelector WithSources(IEnumerable<ITableSource> sources) {
            _sources.AddRange(sources);
            Invalidate();
            return this;
        }

        /// <summary>
        /// A null condition is ignored. Unlike WithTables, this does not reset the cached values.
        /// </summary>
        public IndexSelector WithCondition(Bucket condition) {
            if (condition != null) _givenconditions.AddRelation(condition);
            return this;
        }

        public IndexSelector WithGrouping(GroupingExpression argument) {
            _grouping = argument;
            return this;
        }

        public IndexSelector WithOrdering(OrderingExpression argument) {
            _ordering = argument;
            return this;
        }

        private void Invalidate() {
            _plan = new Lazy<Plan>(ValidatePlan);
            _tables = new Lazy<IQueryTable[]>(ValidateTables);
            _searcharguments = new Lazy<ISearchArgument[]>(ValidateSearchArguments);
            _condition = new Lazy<AllCondition>(ValidateCondition);
            _isgroupingrequired = new Lazy<bool>(ValidateIsGroupingRequired);
            _orderingcolumns = new Lazy<OrderingColumns>(ValidateOrderingColumns);
        }

        /// <summary>
        /// Gathers search arguments in a fixed order: the given conditions, then the ordering when
        /// it has entries, then every source that is also a search argument source.
        /// </summary>
        private ISearchArgument[] ValidateSearchArguments() {
            var result = new List<ISearchArgument>();
            IEnumerable<ISearchArgumentSource> argumentSources = new ISearchArgumentSource[] { _givenconditions };
            if (_ordering != null && 0 < _ordering.Count) {
                argumentSources = argumentSources.Concat(new ISearchArgumentSource[] { _ordering });
            }
            argumentSources = argumentSources.Concat(_sources.OfType<ISearchArgumentSource>());
            foreach (var source in argumentSources) {
                foreach (ISearchArgument sarg in source.QuerySearchArguments()) {
                    result.Add(sarg);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// The first loop attaches arguments to the query table of each argument's alias, which
        /// need not be one of the given tables. Only the given tables are returned, in the order
        /// they were added.
        /// </summary>
        private IQueryTable[] ValidateTables() {
            var result = new List<IQueryTable>();
            foreach (ISearchArgument sarg in SearchArguments) {
                sarg.Column.Alias.GetQueryTable().AddSearchArgument(sarg);
            }
            foreach (ITableAlias alias in _giventables) {
                result.Add(alias.GetQueryTable());
            }
            return result.ToArray();
        }

        /// <summary>
        /// Starts from a copy of the given conditions and adds one condition per source, so the
        /// result is the full conjunction that the plan must apply.
        /// </summary>
        private AllCondition ValidateCondition() {
            var result = new AllCondition(_givenconditions);
            foreach (ICondition sourceCondition in _sources.Select(s => s.GetConditions())) {
                result.AddCondition(sourceCondition);
            }
            return result;
        }

        private bool ValidateIsGroupingRequired() {
            return _grouping != null;
        }

        private OrderingColumns ValidateOrderingColumns() {
            var columns = new List<OrderingValue>();
            if (_ordering != null) {
                foreach (OrderingValue value in _ordering) {
                    if (value.Expression is IQueryColumn) {
                        columns.Add(value);
                    } else {
                        // Only a leading run of plain columns can be satisfied by an index.
                        columns.Clear();
                        break;
                    }
                }
            }
            return new OrderingColumns(columns);
        }

        private Plan ValidatePlan()
        {
            var join = new NestedIteration();
            var ts = Tables.ToList();               // tables remaining to be add.
            var condition = Condition;
            // With no pivot, the call moves every uncovered constant bucket into the condition
            // checked before any scan and leaves the rest in condition. It yields null when there
            // are none.
            join.BeforeCondition = GetSelectedConditions(ref condition, null);    // No index is required. This will include all VALUE terms.

            // Each pass removes exactly one table from ts, so the loop runs once per given table.
            while(0<ts.Count){
                // Choose a new table to add to the plan by looking at the available pivots and choosing the most selective pivot.
                var hastable = ts.Where(t => t.Alias.CanSelect).ToList();
                // If tables remain but none can be selected yet, no join order is possible and the
                // check fails with this message.
                RuntimeChecking.Check(hastable.Any(), "A valid join order could not be generated, check to be sure that the JOIN specifications form a cycle-free graph.");
                // Pivot selectivity is 1 plus each argument's factor divided by the index column
                // count, plus (1 + OrderMatch) × 0.1. Example: a two-column index, one argument of
                // factor 1 and OrderMatch 0 gives 1 + 0.5 + 0.1 = 1.6.
                var pivots = hastable.SelectMany(t => t.GetPivots()).OrderByDescending(p => p.Selectivity).ToList();
                ITableAlias table;
                IPivot usedIndex;
                Iteration step;
                IConstraint index;
                // With no pivot, the first selectable table is scanned, and its primary key stands
                // in as the index whose order can satisfy sort columns.
                if ( pivots.Count == 0 ) {
                    // Table scan: This solves cases like filtering using OR, and cartesian join.
                    usedIndex = null;
                    table = hastable.First().Alias;
                    step = join.AddScan(table, null);
                    index = table.Table.PrimaryKey;
                } else {
                    // Index Scan: Use the first pivot.
                    usedIndex = pivots.First();
                    // Marking the key arguments' origins as covered lets GetSelectedConditions
                    // drop those buckets, because the index lookup already enforces them.
                    foreach( ISearchArgument arg in usedIndex.SearchArguments.Where(e => e.Kind is KeyArgument ) ) {
                        if ( arg.Origin is ISearchArgumentOrigin q ) {
                            q.SetConveredByKeyArgument(arg);
                        }
                    }
                    table = usedIndex.Table;
                    index = usedIndex.Index;
                    step = join.AddScan(table, usedIndex);
                }

                // Cleanup
                ts.Remove(table.GetQueryTable());  // This table has been scanned, so can be removed from the used list.
                table.SetSelected();            // tell the table that it has been choosen
                // Runs after the covering above, so covered buckets disappear here. Buckets
                // reporting IsConstant now become this step's conditions, and the rest carry
                // forward.
                step.ApplicableConditions = GetSelectedConditions(ref condition, usedIndex);     // Filter some terms from the ALL condition
                // A table scan passes no pivot, so reverse is false. Sort columns are removed only
                // in the order the index cursor delivers.
                OrderingColumns.RemoveMatches(table,index, usedIndex?.Direction == CursorDirection.Reverse);         // remove sort columns. 
            }

            // Whatever no step could take is checked after all scans.
            join.RemainingConditions = condition;
            Plan plan = join;

            if (IsGroupingRequired) {
                plan = new Aggregation(plan, _grouping);
            }

            // The sort is added last, so it wraps the aggregation when both exist. It uses the
            // full ordering, not just the remaining columns.
            if (IsSortingRequired) {
                plan = new Sorting( plan, _ordering );
            }
            return plan;
        }

        // Remove selected conditions from the All condition.
        private AllCondition GetSelectedConditions( ref AllCondition condition, IPivot pivot ) {            
            var generic = new List<Bucket>();
            var tobecovered = new List<Bucket>();
            foreach( var bucket in condition.Relations ) {
                if ( bucket is ISearchArgumentOrigin x && x.IsCovered ) continue;
                
                // Constant condition that don't apply to the index are applied in the _beforeCondition.
                if ( bucket.IsConstant ) {
                    generic.Add( bucket ); continue;
                }
                tobecovered.Add(bucket);
            }
            // Remove constant expressions that is including in the _beforeCondition list from the ALL condition.
            condition = new AllCondition( tobecovered );
            var result = generic.Any()? new AllCondition( generic ): null;
            return result;
        }
    }
}
