/*
 * Base for generators that walk a query plan's nested iteration as nested cursor loops. The plan
 * and what is derived from it (the nested iteration, its entries, aggregation, sorting and
 * iteration values) are computed lazily on first access, so the virtual ValidateQueryPlan and
 * ValidateIterationValues run after any subclass constructor has finished. Subclasses are meant to
 * call AllocateCursors first, which opens a cursor per entry and attaches continue, skip, boundary
 * and counter state to it. Header then emits the loop tests that read that state, and
 * ReleaseCursors closes the cursors. IterationValueList carries the produced values plus sort and
 * group column positions.
 */
namespace SOLDATRA.Parser.Generate
{
	using System;
    using System.Collections.Generic;
    using System.Linq;
    using Common;
    using SOLDATRA.LogicalSchema;
    using SOLDATRA.LogicalSchema.Operators;
    using SOLDATRA.Language;
    using SOLDATRA.Language.DQL;
    using SOLDATRA.Language.Queries.Conditions;
    using SOLDATRA.Language.Queries;
    using SOLDATRA.Language.Statements.Abstract;
    using SOLDATRA.Op;
    using SOLDATRA.Op.Cursor;
    using SOLDATRA.Op.Flow;
    using SOLDATRA.Op.Load;
    using SOLDATRA.Op.Stack;
    using SOLDATRA.Op.Variables;
    using SOLDATRA.QueryPlanning;
    using SOLDATRA.QueryPlanning.Plans;
    using SOLDATRA.Extensions;
    using SOLDATRA.Factory;

    internal abstract class IterationGenerator : StatementGenerator
	{
		private readonly Lazy<IterationValueList> _iterationvalues;
		private readonly Lazy<Plan> _queryplan;
		private readonly Lazy<NestedIteration> _iterationplan;
        private readonly Lazy<Iteration[]> _iterations;
        private readonly Lazy<Aggregation> _groupplan;
        private readonly Lazy<Sorting> _sortplan;
        public int Count
		{
			get { return Iterations.Length; }
		}
		protected NestedIteration IterationPlan
		{
			get { return _iterationplan.Value; }
		}
        public Sorting SortPlan
        {
            get { return _sortplan.Value; }
        }
        public Aggregation GroupPlan
        {
            get { return _groupplan.Value; }
        }
		protected Plan QueryPlan
		{
			get { return _queryplan.Value; }
		}
		public DataStatement Statement { get; }
		protected Iteration[] Iterations
		{
			get { return _iterations.Value; }
		}
		public IterationValueList IterationValues
		{
			get { return _iterationvalues.Value; }
		}
		/// <summary>
		/// The innermost loop's resume point: the last entry with a continue label. With entries
		/// [A(label), B(unique pivot, none)] this gives A's label; with none at all it falls back
		/// to EndOfIteration.
		/// </summary>
		protected Label ContinueLabel
		{
			get
            {
                return Iterations.Where(e => e.ContinueLabel != null).LastOrDefault()?.ContinueLabel ?? EndOfIteration;
            }
        }
		/// <summary>
		/// Defaults to StopLabel; subclasses can override it to end the loop elsewhere.
		/// </summary>
		protected virtual Label EndOfIteration
		{
			get { return StopLabel; }
		}
		protected Label StopLabel { get; }
		public IterationGenerator(StatementContext context, DataStatement statement) : base(context, statement)
		{
			// The lazy members below only store delegates, so nothing is planned or validated
			// during construction.
			this.Statement = statement ?? throw new ArgumentNullException("statement");
			this._queryplan = new Lazy<Plan>(ValidateQueryPlan);
			this._iterationplan = new Lazy<NestedIteration>(() => QueryPlan.Step<NestedIteration>());
			this._iterations = new Lazy<Iteration[]>(() => IterationPlan.Entries.ToArray());
			this._iterationvalues = new Lazy<IterationValueList>(ValidateIterationValues);
			this._groupplan = new Lazy<Aggregation>(() => QueryPlan.Step<Aggregation>());
			this._sortplan = new Lazy<Sorting>(() => QueryPlan.Step<Sorting>());
			this.StopLabel = CreateStatementLabel("STOP", -1);
		}
		protected virtual Plan ValidateQueryPlan()
		{
			return this.Statement.QueryPlan;
		}
		/// <summary>
		/// Decides which value expressions each iteration produces and, when sorting, which of them
		/// are sort keys.
		/// </summary>
		protected virtual IterationValueList ValidateIterationValues()
		{
			IterationValueList iterationValueList;
			// An aggregate with a group plan also carries its grouping and ordering expressions,
			// merged with the values by Union and passed through GetQueryColumns.
			if (this.Statement.IsAggregate)
			{
				if (this.GroupPlan != null)
				{
                    IEnumerable<Bucket> values = this.Statement.Values;
                    GroupingExpression grouping = this.GroupPlan.Grouping;
                    if (grouping != null)
                    {
                        values = values.Union(grouping);
                    }
                    OrderingExpression ordering = this.SortPlan?.Ordering;
                    if (ordering != null)
                    {
                        values = values.Union(ordering.Select((OrderingValue e) => e.Expression));
                    }
                    iterationValueList = new IterationValueList(values.GetQueryColumns());
				}
				else
				{
					iterationValueList = new IterationValueList(Statement.Values);
				}
			}
			else
			{
				// A non-aggregate statement must have no group plan, checked through Check.
				this.Check(this.GroupPlan == null, null);
				if (this.SortPlan == null)
				{
					iterationValueList = new IterationValueList(this.Statement.Values ?? new ValueList());
				}
				else
				{
					IEnumerable<Bucket> values2 = this.Statement.Values ?? new ValueList();
					// Variable assignments are replaced by their assigned expression, so that sort
					// expressions are compared against plain values.
					values2 = from e in values2
					select e is VariableAssignment ? (e as VariableAssignment).Value : e;
					iterationValueList = new IterationValueList(values2);
					foreach (OrderingValue current in this.SortPlan.Ordering)
					{
						// Field ids are 1-based. With values [a, b] and ORDER BY b, c: b matches
						// index 1 and gets id 2; c has no match, so it is appended and gets id 3,
						// the new Count.
						int num = FindMatchingFieldId(iterationValueList, current.Expression);
						if (num == 0)
						{
							iterationValueList.Add(current.Expression);
							num = iterationValueList.Count;
						}
						iterationValueList = iterationValueList.WithSortColumn(new SortColumn(current, num));
					}
				}
			}
			Trace(ShowVerbose, "M4200-22: statement [" + Statement?.ToString() + "] iteration values:", new object[]
			{
				iterationValueList.ToDebugListing()
			});
			IterationValueList result = iterationValueList;
			return result;
		}
        /// <summary>
        /// Turns a 0-based index into a 1-based field id, with 0 meaning no match: index -1 gives
        /// 0, index 0 gives 1.
        /// </summary>
        private int FindMatchingFieldId(ValueList list, Bucket item)
		{
			int num = this.FindMatchingIndex(list, item);
			num = ((0 <= num) ? (1 + num) : 0);
			return num;
		}
		/// <summary>
		/// The loop does not stop at a match, so if several entries are equivalent the last one
		/// wins; it returns -1 when none match.
		/// </summary>
		private int FindMatchingIndex(ValueList list, Bucket item)
		{
			int num = -1;
			for (int i = 0; i < list.Count; i++)
			{
				if (BucketComparer.IsExpressionEquivalent(item, list[i]))
				{
					num = i;
				}
			}
			return num;
		}
		/// <summary>
		/// For each entry, opens a cursor on the pivot's index, reversed if the pivot direction is
		/// Reverse, or on the table's primary key when there is no pivot.
		/// </summary>
		protected virtual void AllocateCursors()
		{
			for (int i = 0; i < Count; i++)
			{
				Iteration iteration = Iterations[i];
				IPivot pivot = iteration.Pivot;
				bool isReverse = false;
				IConstraint index;
				if (pivot != null)
				{
					index = pivot.Index;
					isReverse = (pivot.Direction == CursorDirection.Reverse);
				}
				else
				{
					index = iteration.Table.Table.PrimaryKey;
				}
				CursorOpen cursorOpen = new CursorOpen(iteration.Table, index, isReverse);
				iteration.Cursor = cursorOpen;
				Emit(cursorOpen);
				// A continue label is created only for an entry that can yield several rows (no
				// pivot, or a non-unique pivot); an entry with a unique pivot gets none, and both
				// ContinueLabel and GetPreviousContinueLabel pass over it.
				if (pivot == null || !pivot.IsUnique)
				{
					iteration.ContinueLabel = this.CreateStatementLabel("CONTINUE", i);
				}
				// A non-unique pivot only positions the cursor, so a boundary condition is needed
				// to tell when its rows stop matching.
				if (pivot != null && !pivot.IsUnique)
				{
					iteration.BoundaryCondition = this.GenerateBoundaryCondition(iteration);
				}
				// Outer entries need a skip target for when no row matches, and a count of the rows
				// that did.
				if (iteration.IsOuter)
				{
					iteration.ScanComplete = this.CreateStatementLabel("SKIP", i);
					// Counts the rows that matched this outer entry; Header tests it against 0 at
					// the skip label.
					iteration.CounterVariable = AllocateVariable(DataTypeFactory.INT, "Counter");
				}
			}
		}
		/// <summary>
		/// Closes cursors in reverse order of opening: with Count 3, entries 2, 1 and 0 are closed
		/// in that order.
		/// </summary>
		protected virtual void ReleaseCursors()
		{
			int j = Count;
			while (j > 0)
			{
				Emit(new CursorClose(Iterations[--j].Cursor));
			}
		}
		protected virtual void Header()
		{
			EmitComment("M4198-57: statement [" + ((Statement != null) ? Statement.ToString() : null) + "] iteration header:");
			// The before-condition is tested once, ahead of any cursor positioning, and a failure
			// exits the whole iteration.
			EmitConditionBeforeHeader();
			for (int i = 0; i < Count; i++)
			{
				Iteration entry = Iterations[i];
				CursorOpen cursor = entry.Cursor;
				EmitComment("M4198-17: table [" + entry.Table.Name + "] iteration header:");
				// Counters are reset each time the outer loop re-enters this entry's header.
				EmitCounterInitialize(entry.CounterVariable);
				EmitCounterInitialize(entry.QuantificationResult);
				EmitOuterDependencyCheck(i, entry);
				EmitSearchRecord(entry);
				Emit(new CursorSelect(cursor, entry.IsUnique));
				// Where to go when this entry runs out: the nearest outer continue label. For
				// entries A(label), B(unique), C, the target for C is A's label, since B has none.
				Label label = GetPreviousContinueLabel(i) ?? EndOfIteration;
				// The continue label is placed after the search and select, so jumping back to it
				// moves to the next row instead of searching again.
				EmitContinueLabel(entry);
				// A cleared cursor on an outer entry marks the single pass made after no rows
				// matched, so the next continue goes back to the outer loop.
				if (entry.IsOuter)
				{
					Emit(new CursorGetProperty(cursor, CursorProperty.IsCleared));
					Emit(new BranchIfTrue(label));
				}
				// Once a quantified entry's result is nonzero, it stops scanning and returns to
				// the outer loop.
				if (entry.IsQuantified)
				{
					Emit(new VariableGet(entry.QuantificationResult));
					Emit(new BranchIfTrue(label));
				}
				Emit(new CursorMove(cursor));
				// When the move finds no further row, an outer entry goes to its skip label; other
				// entries go to the outer target.
				Label label2 = entry.ScanComplete ?? label;
				Emit(new BranchIfFalse(label2));
				if (entry.BoundaryCondition != null)
				{
					EmitComment("R4198-18: [" + entry.Table.Name + "] boundary condition: " + entry.BoundaryCondition.ToSQL());
					EmitCondition(entry.BoundaryCondition);
					Emit(new BranchIfFalse(label2));
				}
				if (entry.ApplicableConditions != null)
				{
					EmitComment("R4198-24: [" + entry.Table.Name + "] applicable conditions: " + entry.ApplicableConditions.ToSQL());
					EmitCondition(entry.ApplicableConditions);
					// A row that fails the conditions tries the next row through this entry's
					// continue label; an entry without one (unique pivot) has no next row and
					// leaves.
					if (entry.ContinueLabel != null)
					{
						Emit(new BranchIfFalse(entry.ContinueLabel));
					}
					else
					{
						Emit(new BranchIfFalse(label2));
					}
				}
				EmitCounterIncrement(entry.CounterVariable);
				if (entry.IsQuantified)
				{
					EmitCounterIncrement(entry.QuantificationResult);
				}
				// At the skip label a counter of 0 clears the cursor and falls through, so the
				// outer row goes on once with an empty inner row. A nonzero counter, for example 2
				// after two matches, branches to the outer target.
				if (entry.ScanComplete != null)
				{
					Label label3 = this.CreateStatementLabel("afterscan", i);
					Emit(new Jump(label3));
					EmitComment("M4199-03: [" + entry.Table.Name + "] scan complete ...");
					SetLabel(entry.ScanComplete);
					IVariable counterVariable = entry.CounterVariable;
					if (counterVariable != null)
					{
						Emit(new VariableGet(counterVariable));
						Emit(new LoadInt32(0));
						Emit(new BinaryOperation(new CompareEqualityOperator(), counterVariable.DataType));
						Emit(new BranchIfFalse(label));
						Emit(new CursorClear(cursor));
					}
					SetLabel(label3);
				}
			}
			// Conditions left over after all entries are tested last; a failure continues the
			// innermost loop, or ends the iteration when there are no entries.
			AllCondition remainingConditions = IterationPlan.RemainingConditions;
			if (remainingConditions != null && !remainingConditions.IsEmpty)
			{
				EmitComment("R4199-10: remaining condition: " + remainingConditions.ToSQL());
				EmitCondition(remainingConditions);
				if (0 < Count)
				{
					ContinueLoopIfFalse();
				}
				else
				{
					Emit(new BranchIfFalse(EndOfIteration));
				}
			}
		}
		/// <summary>
		/// Throws by default; a subclass that applies sorting has to override it.
		/// </summary>
		protected virtual void ApplySorting(Sorting sorting)
		{
			throw new InvalidOperationException("sorting not supported by [" + GetType().Name + "].");
		}
		/// <summary>
		/// Collects the boundary conditions of the pivot's search arguments in order and stops
		/// after the first one whose kind is BoundArgument, which is still included. Arguments with
		/// no boundary condition are logged as warnings and skipped. Returns null when nothing was
		/// collected.
		/// </summary>
		protected AllCondition GenerateBoundaryCondition(Iteration entry)
		{
			AllCondition expression = new AllCondition();
			foreach (ISearchArgument current in entry.Pivot.SearchArguments)
			{
				Bucket bucket = current.BoundaryCondition as Bucket;
				if (bucket != null)
				{
					expression.AddRelation(bucket);
				}
				else
				{
					Log.Warning("W4199-11: pivot search argument {0} did not yield a boundary condition.", new object[]
					{
						current
					});
				}
				if (current.Kind is BoundArgument)
				{
					break;
				}
			}
			expression = (expression.Relations.Any<Bucket>() ? expression : null);
			return expression;
		}
		/// <summary>
		/// Walks outward from entry j-1 and returns the nearest non-null continue label; it returns
		/// null for j = 0 or when no outer entry has one.
		/// </summary>
		private Label GetPreviousContinueLabel(int j)
		{
			Label label = null;
			if (0 < j)
			{
				for (int i = j - 1; i >= 0; i--)
				{
					if (label != null)
					{
						break;
					}
					label = Iterations[i].ContinueLabel;
				}
			}
			return label;
		}
		protected void ContinueLoop()
		{
			Emit(new Jump(ContinueLabel));
		}
		protected void ContinueLoopIfFalse()
		{
			Emit(new BranchIfFalse(ContinueLabel));
		}
		/// <summary>
		/// Returns the first entry whose table alias has the given action, or throws
		/// InvalidOperationException when none does.
		/// </summary>
		protected Iteration GetActionIteration(TableAction action)
		{
			for (int i = 0; i < this.Count; i++)
			{
				Iteration iteration = this.Iterations[i];
				if (iteration.Table.Action == action)
				{
					return iteration;
				}
			}
			throw new InvalidOperationException();
		}
		/// <summary>
		/// For an outer entry, starts from 1 and ANDs in IsSelected of each earlier entry whose
		/// table is an outer table this one depends on. If any of them is not selected, control
		/// goes to the skip label, where the counter is still 0 and the cursor is cleared. For
		/// dependencies X and Y this computes 1 AND X.IsSelected AND Y.IsSelected.
		/// </summary>
		private void EmitOuterDependencyCheck(int j, Iteration entry)
		{
			if (entry.IsOuter)
			{
				this.Check(entry.ScanComplete != null, null);
				var tablestobechecked = new HashSet<ITableAlias>(from t in entry.Table.DependOnTables
				where t.IsOuter
				select t);
				this.EmitComment("R4200-09: table [" + entry.Table.Name + "] depenencies: " + tablestobechecked.ToSeparatorList(null));
				var list = Iterations.Take(j).Where(e => tablestobechecked.Contains(e.Table)).ToList();
				// Every outer dependency must appear among the earlier entries, checked through
				// Check.
				this.Check(list.Count() == tablestobechecked.Count, null);
				Emit(new LoadInt32(1));
				foreach (Iteration current in list)
				{
					Emit(new CursorGetProperty(current.Cursor, CursorProperty.IsSelected));
					Emit(new BinaryOperation(new LogicalANDOperator(), DataTypeFactory.BIT));
				}
				Emit(new BranchIfFalse(entry.ScanComplete));
			}
		}
		private void EmitCounterInitialize(IVariable variable)
		{
			if (variable != null)
			{
				EmitComment("U4199-02: initialize counter variable " + variable.Name + ":");
				Emit(new VariableWrite(variable, 0));
			}
		}
		private void EmitCounterIncrement(IVariable variable)
		{
			if (variable != null)
				Emit(new VariableIncrement(variable));
		}
		/// <summary>
		/// Pushes each pivot value and stores it in the search buffer under the matching index
		/// column. Pairs run only to the shorter list: a 3-column index with 2 values sets the
		/// first 2 columns.
		/// </summary>
		private void EmitSearchRecord(Iteration entry)
		{
			CursorOpen cursor = entry.Cursor;
			IPivot pivot = entry.Pivot;
			if (pivot != null)
			{
				var columnDefinitions = pivot.Table.Table.GetColumns(pivot.Index.Columns).ToArray<IColumnDefinition>();
				var boundValues = pivot.Values.ToArray<object>();
				var min = Math.Min(columnDefinitions.Length, boundValues.Length);
				for (int i = 0; i < min; i++)
				{
                    Emit(boundValues[i]);
					Emit(new CursorSetField(cursor, columnDefinitions[i], PhysicalSchema.CursorDataClass.Search));
				}
			}
		}
		private void EmitContinueLabel(Iteration entry)
		{
			if (entry.ContinueLabel != null)
			{
				SetLabel(entry.ContinueLabel);
			}
		}
		private void EmitConditionBeforeHeader()
		{
			AllCondition beforeCondition = IterationPlan.BeforeCondition;
			if (beforeCondition != null)
			{
				EmitComment("U4200-07: condition before: " + beforeCondition.ToSQL());
				EmitCondition(beforeCondition);
				Emit(new BranchIfFalse(this.EndOfIteration));
			}
		}
	}
    /// <summary>
    /// WithSortColumn and WithGroupColumn change this instance and return it; each list stays null
    /// until its first column is added.
    /// </summary>
    internal class IterationValueList: ValueList
    {
        public List<SortColumn> GroupColumns { get; private set; }
        public List<SortColumn> SortColumns { get; private set; }
        public IterationValueList(ValueList values): base(values)
        {
        }
        public IterationValueList(IEnumerable<Bucket> buckets) : base(buckets)
        {
        }
        public IterationValueList WithSortColumn(SortColumn column)
        {
            SortColumns = SortColumns ?? new List<SortColumn>();
            SortColumns.Add(column);
            return this;
        }
        public IterationValueList WithGroupColumn(SortColumn column)
        {
            GroupColumns = GroupColumns ?? new List<SortColumn>();
            GroupColumns.Add(column);
            return this;
        }
    }
}
