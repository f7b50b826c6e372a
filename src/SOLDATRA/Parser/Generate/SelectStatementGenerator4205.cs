/*
 * Compiles a SELECT-style statement into emitted operations by turning its query plan into a chain
 * of stages and generating each stage's code in order. ValidateStages walks the plan backwards
 * from its final step, so Stages lists steps in execution order and links each stage to its
 * neighbours. AllocateCursors creates one spooler per sorting, spooling or aggregation stage; each
 * stage before it writes rows into that spooler, and the spooler stage replays them. Aggregating
 * stages wrap their action in a group-break loop that keeps the current group key in group
 * variables. Cursors must be allocated before the stages are emitted and released afterwards, as
 * Generate does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;

using SOLDATRA.Extensions;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.DQL;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Language.Procedures;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Errors;
using SOLDATRA.Op.Flow;
using SOLDATRA.Op.Load;
using SOLDATRA.Op.RowState;
using SOLDATRA.Op.Spooler;
using SOLDATRA.Op.Variables;
using SOLDATRA.Op.Record;
using SOLDATRA.Parser.Generate.Abstract;
using SOLDATRA.QueryPlanning;
using SOLDATRA.QueryPlanning.Plans;

namespace SOLDATRA.Parser.Generate {
	/// <summary>
	/// Stage objects, labels and group variables are built lazily, so they exist only once
	/// QueryPlan, Statement and the label factory can be read.
	/// </summary>
	internal class SelectStatementGenerator4205
	: DataStatementGenerator {
		protected override Label EndOfIteration {
			// Only an aggregating stage has an EndOfScan label, so the end of iteration is
			// redirected only when the first stage aggregates; otherwise the base label is kept.
			get => Stages.First().EndOfScan ?? base.EndOfIteration;
		}

		protected Label FinalLabel { get; private set; }

		/// <summary>
		/// One step of the query plan together with the labels and variables its emitted code
		/// needs; PreviousStage and NextStage are wired by ValidateStages.
		/// </summary>
		protected abstract class Stage {
			public IVariable CursorState {
				get => _cursorstate.Value;
			}
			public virtual IEnumerable<Bucket> GroupingValues {
				get {
					yield break;
				}
			}
			public Op.Label EndOfScan {
				get => _endofscan.Value;
			}
			public bool HasRecordSet {
				get => GetHasRecordSet();
			}
			/// <summary>
			/// Only the final, non-aggregating, non-expression stage counts rows per input row; an
			/// aggregating last stage counts per emitted group instead.
			/// </summary>
			public bool HasRowCount {
				get => IsLastStage
					&& ! IsAggregating
					&& ! IsExpression ;
			}
			public bool HasRowCountLimit {
				get; set;
			}
			public IVariable HasRows {
				get => _hasrows.Value;
			}
			public bool IsLastStage {
				get; set;
			}
			public bool IsAggregating {
				get; set;
			}
			public bool IsQuantified {
				get => IsLastStage && Parent.Statement.IsQuantified;
			}
			public bool IsExpression {
				get => IsLastStage && Parent.Statement.IsExpression;
			}
			/// <summary>
			/// True for a plain scalar subquery, which must yield at most one row into
			/// Statement.ExpressionResult.
			/// </summary>
			public bool IsSingleValue {
				get => IsExpression && ! IsQuantified && ! IsAggregating;
			}
			public string Name {
				// Used as the prefix of every label this stage creates, such as its _Start and
				// _Stop labels.
				get => GetType().Name.TrimSuffix("Stage").ToUpper();
			}
			public Stage NextStage {
				get; set;
			}
			public SelectStatementGenerator4205 Parent {
				get;
			}
			public Stage PreviousStage {
				get; set;
			}
			public RecordSetHeader RSHeader {
				get; set;
			}
			public Label StartLabel {
				get; set;
			}
			public Label StopLabel {
				get; set;
			}
			public IEnumerable<Bucket> Values {
				get => _values.Value;
			}
			public Stage(SelectStatementGenerator4205 parent) {
				Parent = parent ;
				// These values are lazy because they depend on IsAggregating and IsLastStage,
				// which are assigned after construction; evaluating them in the constructor would
				// read the defaults.
				_values = new Lazy<Bucket[]>(() => Parent.ValidateStageValues(this).ToArray());
				_hasrows = new Lazy<IVariable>(ValidateHasRows);
				_cursorstate = new Lazy<IVariable>(() => Parent.AllocateBitVariable("CursorState"));
				// The object initializer in ValidateStages sets IsAggregating after this
				// constructor runs, so the label can only be decided on first use.
				_endofscan = new Lazy<SOLDATRA.Op.Label>(() => IsAggregating ? Parent.CreateStatementLabel(Name + "_EndOfScan") : null);
			}
			public override string ToString() => GetType().Name;
			/// <summary>
			/// HasRows exists only where the emitted code must know whether a row has been seen: to
			/// detect the first row of a group or a second row in a scalar subquery.
			/// </summary>
			private IVariable ValidateHasRows() {
				IVariable result = null;
				if(IsAggregating || IsSingleValue) {
					result = Parent.AllocateBitVariable("HasRows");
				}
				return result;
			}
			private bool GetHasRecordSet() {
				bool result ;
				var query = Parent.Statement;
				if(IsLastStage) {
					// The rows of INSERT ... SELECT go into the table, not to the client.
					result = query is SelectStatement
						&& ! Parent.Statement.IsAssignment
						&& ! Parent.Statement.IsExpression
						&& ! (Parent is InsertSelectStatementGenerator) ;
				} else {
					// Every intermediate stage gets a record set header.
					result = true ;
				}
				return result ;
			}
			private readonly Lazy<Bucket[]> _values;
			private readonly Lazy<IVariable> _hasrows;
			private readonly Lazy<IVariable> _cursorstate;
			private readonly Lazy<SOLDATRA.Op.Label> _endofscan;
		}
		private class IterationStage
		: Stage {
			public NestedIteration Iteration { get; }
			public IterationStage(SelectStatementGenerator4205 parent, NestedIteration iteration)
			: base(parent) {
				Iteration = iteration ;
				// An iteration stage reuses the generator's StopLabel, so the ?? in ValidateStages
				// keeps it instead of creating a new label.
				StopLabel = parent.StopLabel;
			}
		}
		/// <summary>
		/// A stage that replays rows written into a spooler by the stage before it, optionally
		/// sorted on Ordering.
		/// </summary>
		protected abstract class SpoolerStage
		: Stage {
			public Label LoopLabel {
				get; set;
			}
			public SortColumn[] Ordering {
				get => _ordering.Value;
			}
			public SpoolerCreate Spooler {
				get; set;
			}
			protected SpoolerStage(SelectStatementGenerator4205 parent)
			: base(parent) {
				// Ordering needs PreviousStage, which exists only after ValidateStages links the
				// stages, so it is computed on first use.
				_ordering = new Lazy<SortColumn[]>(() => Parent.ValidateOrderingColumns(this).ToArray());
			}
			private readonly Lazy<SortColumn[]> _ordering;
		}
		private class AggregationStage
		: SpoolerStage {
			public Aggregation Aggregation { get; }
			/// <summary>
			/// Only aggregation stages contribute grouping values; ValidateGroupVariables gathers
			/// them into group variables.
			/// </summary>
			public override IEnumerable<Bucket> GroupingValues {
				get => Aggregation.Grouping;
			}
			public AggregationStage(SelectStatementGenerator4205 parent, Aggregation aggregation)
			: base(parent) {
				Aggregation = aggregation ;
			}
		}
		private class SortingStage
		: SpoolerStage {
			public Sorting Sorting { get; }
			public SortingStage(SelectStatementGenerator4205 parent, Sorting sorting)
			: base(parent) {
				Sorting = sorting ;
			}
		}
		protected class SpoolingStage
		: SpoolerStage {
			public Spooling Spooling { get; }
			public SpoolingStage(SelectStatementGenerator4205 parent, Spooling spooling)
			: base(parent) {
				Spooling = spooling ;
			}
		}

		public SelectStatementGenerator4205(StatementContext context, DataStatement statement)
		: base(context, statement) {
			_stages = new Lazy<Stage[]>(() => ValidateStages().ToArray());
			_groupvars = new Lazy<GroupVariableMap>(ValidateGroupVariables);
		}

		private List<Stage> ValidateStages() {
			var result = new List<Stage>();
			var step = QueryPlan;

			// Each pass turns one plan step into a stage and moves to the step before it, so the
			// loop always produces at least one stage.
			do {
				Stage stage;
				switch(step) {
				default:
					throw new NotSupportedException("E4209-03: plan ["+step+"] was not supported.");
				case NestedIteration matcher:
					// An iteration aggregates by itself only for an aggregate with no grouping
					// plan, where the whole input forms a single group.
					stage = new IterationStage(this,matcher) {
						IsAggregating = (Statement.IsAggregate && GroupPlan == null),
					} ;
					break ;
				case Aggregation grouping:
					stage = new AggregationStage(this,grouping) {
						IsAggregating = true ,
					} ;
					break ;
				case Sorting sorting:
					stage = new SortingStage(this,sorting);
					break;
				case Spooling spool:
					stage = new SpoolingStage(this,spool);
					break;
				}
				// An iteration stage already holds the generator's StopLabel, so only the other
				// stages get a new _Stop label.
				stage.StartLabel = CreateStatementLabel(stage.Name+"_Start");
				stage.StopLabel = (stage.StopLabel ?? CreateStatementLabel(stage.Name+"_Stop"));
				// The stage created on the previous pass runs after this one, so it becomes this
				// stage's NextStage. For example, a Sorting step whose previous step is a
				// NestedIteration yields [Iteration, Sorting], with Iteration.NextStage pointing
				// at Sorting.
				var next = result.FirstOrDefault();
				if(next != null) {
					stage.NextStage = next;
					next.PreviousStage = stage;
				}
				// Inserting at the front keeps the list in execution order even though the plan is
				// walked backwards.
				result.Insert(0, stage);
				step = step.PreviousStep;
			} while(step != null);

			// The last stage produces the statement's result, so only it carries the row-count
			// limit.
			var last = result.Last();
			if(last != null) {
				last.IsLastStage = true;
				last.HasRowCountLimit = Statement.RowCountLimit != null;
			}
			return result;
		}
		/// <summary>
		/// Chooses which buckets a stage produces; a spooler stage's columns come from the values
		/// of its previous stage.
		/// </summary>
		private ValueList ValidateStageValues(Stage stage) {
			ValueList result;
			switch(stage) {
			case IterationStage matcher:
				result = IterationValues ;
				break ;
			case AggregationStage grouping:
				// Ordering values are added so that ORDER BY expressions are still available after
				// grouping.
				result = Statement.Values.CombineWith(Statement.OrderingValues) ;
				break ;
			case SortingStage sorting:
				result = Statement.Values;
				break;
			case SpoolingStage spooling:
				result = spooling.Spooling.Values ?? Statement.Values;
				break ;
			default:
				throw new NotImplementedException("R4209-04: TODO: stage-values for ["+stage+"].");
			}
			return result;
		}
		/// <summary>
		/// Sort keys are located by field position in the previous stage's values, because that
		/// stage fills the spooler.
		/// </summary>
		private IEnumerable<SortColumn> ValidateOrderingColumns(Stage stage) {

			switch(stage) {
			// Grouping keys are always sorted ascending so equal keys sit next to each other,
			// which is what the group-break comparison in EmitAggregationLoop relies on.
			case AggregationStage grouping: {
				foreach(var group in grouping.Aggregation.Grouping) {
					yield return new SortColumn(group, SortOrder.Ascending, stage.PreviousStage.Values.FindFieldId(group, failifnot: true));
				}
				break;
			}
			case SortingStage sorting: {
				foreach(var order in sorting.Sorting.Ordering) {
					yield return new SortColumn(order.Expression, order.Order, stage.PreviousStage.Values.FindFieldId(order.Expression, failifnot: true));
				}
				break;
			}
			default:
				break;
			}
		}
		/// <summary>
		/// Allocates one variable per grouping value across all stages and numbers them from 0 in
		/// that order.
		/// </summary>
		private GroupVariableMap ValidateGroupVariables() {
			var result = new GroupVariableMap();
			var index = 0;
			foreach(var value in Stages.SelectMany(s => s.GroupingValues)) {
				var variable = AllocateVariable(value.GetDataType(), "GROUPVAR");
				var group = new GroupVariable(index++,value,variable);
				result.Add(group);
			}
			return result;
		}

		public override void Generate() {
			EmitComment("\nStatement: " + Statement.ToSQL() + "\n");
			EmitComment("\nQueryPlan:\n" + QueryPlan.ToDebugString());
			if (Statement.IsAggregate) {
				EmitComment("\nAggregates:\n" + Statement.Aggregates.Select(e => e.Function).ToDebugListing());
			}

			AllocateCursors();

			foreach(var stage in Stages) {
				EmitStage(stage);
			}

			ReleaseCursors();
		}

		protected override void AllocateCursors() {
			base.AllocateCursors();

			FinalLabel = CreateStatementLabel("Done") ;
			// Each spooler is created with the previous stage's values as columns and this stage's
			// sort keys.
			foreach(var spooler in Stages.OfType<SpoolerStage>()) {
				spooler.Spooler = new SpoolerCreate(spooler.PreviousStage.Values, spooler.Ordering);
				Emit(spooler.Spooler);
			}
			// Aggregates are initialised once here; EmitAggregationLoop initialises them again at
			// each group break.
			foreach(var aggregate in Statement.Aggregates) {
				aggregate.EmitInitialization(Context);
			}
		}
		/// <summary>
		/// Spoolers are closed before the base cursors are released, reversing the order used in
		/// AllocateCursors.
		/// </summary>
		protected override void ReleaseCursors() {
			foreach(var spooler in Stages.OfType<SpoolerStage>()) {
				Emit(new SpoolerClose(spooler.Spooler));
			}
			base.ReleaseCursors();
		}

		/// <summary>
		/// Sorts the spooler if ordered, then opens it and moves to the next row at LoopLabel; when
		/// no row remains, control goes to EndOfScan for an aggregating stage so the last group can
		/// be flushed, otherwise to StopLabel.
		/// </summary>
		private void EmitSpoolerHeader(SpoolerStage stage) {
			var spooler = stage.Spooler ;
			stage.LoopLabel = CreateStatementLabel(stage.Name + "_Loop");
			if(spooler.IsOrdered) {
				Emit(new SpoolerSort(spooler));
			}
			Emit(new SpoolerOpen(spooler));
			SetLabel(stage.LoopLabel);
			Emit(new SpoolerMove(spooler));
			Emit(new BranchIfFalse(stage.EndOfScan ?? stage.StopLabel));
		}
		private void EmitRecordHeader(Stage stage) {
			stage.RSHeader = new RecordSetHeader(stage.Values, stage.IsLastStage);
			Emit(stage.RSHeader);
		}
		/// <summary>
		/// Resets the counters and flags once before the loop header, then counts and limits rows
		/// inside the loop after the header.
		/// </summary>
		private void EmitStageHeader(Stage stage) {
			if(stage.HasRowCount) {
				Emit(new RowCountReset());
			}
			if(stage.HasRowCountLimit) {
				Emit(Statement.RowCountLimit) ;
				Emit(new RowCountSetLimit()) ;
			}
			if(stage.HasRows != null) {
				EmitVariableSet(stage.HasRows, 0);
			}
			if(stage.IsQuantified) {
				EmitVariableSet(Statement.QuantificationResult, 0);
			}
			// The expression result starts as NULL, so a scalar subquery that finds no row yields
			// NULL.
			if(stage.IsSingleValue) {
				Statement.ExpressionResult = AllocateVariable(stage.Values.First().GetDataType(), "Expression");
				Emit(new LoadNull());
				Emit(new VariableSet(Statement.ExpressionResult));
			}
			if(stage.HasRecordSet) {
				EmitRecordHeader(stage);
			}
			switch(stage) {
			case IterationStage matcher:
				Header();
				break ;
			case SpoolerStage spooled:
				EmitSpoolerHeader(spooled);
				// From here on, buckets of the previous stage are read from the current spooler
				// row.
				Context.SetBucketMap(new SpoolerBucketMap(spooled.Spooler));
				break ;
			default:
				throw new NotSupportedException("R4210-02: stage ["+stage+"] was not supported.");
			}
			if(stage.HasRowCount) {
				Emit(new RowCountIncrement());
			}
			if(stage.HasRowCountLimit) {
				// When the row-count limit is reached, control leaves the loop through this
				// stage's StopLabel.
				Emit(new RowCountBranch(stage.StopLabel));
			}
		}
		/// <summary>
		/// The last stage writes to the client record set, while every other stage writes into the
		/// next stage's spooler, so a next stage that is not a spooler has nowhere to receive rows.
		/// </summary>
		private void EmitStageRecord(Stage stage) {
			if(stage.IsLastStage) {
				Emit(new RecordOutput(stage.RSHeader));
			} else switch(stage.NextStage) {
			case SpoolerStage spooling:
				Emit(new SpoolerOutput(spooling.Spooler));
				break;
			default:
				throw new InvalidOperationException();
			}
		}
		protected virtual void EmitStageDefaultAction(Stage stage) {
			EmitRecord(stage.Values);
			EmitStageRecord(stage);
		}
		/// <summary>
		/// Only the last stage may take an assignment or expression path; the rest use
		/// EmitStageDefaultAction.
		/// </summary>
		protected virtual void EmitLastStageAction(Stage stage) {
			Check(stage.IsLastStage);
			if(Statement.IsAssignment) {
				EmitAssignments(stage.Values);
			} else if(Statement.IsExpression) {
				if(Statement.IsQuantified) {
					EmitComment("-- quantified subquery: " + Statement.ToSQL());
					EmitVariableSet(Statement.QuantificationResult, 1);
				} else if(Statement.IsAggregate) {
					EmitComment("-- subquery aggregate: " + Statement.ToSQL());
					// nothing to do. aggregate already loaded into respective variable.
				} else {
					EmitComment("-- subquery expression: " + Statement.ToSQL());
					// If HasRows is already 1, a second row has been found and the emitted code
					// raises E_MORE_THAN_ONE_RECORD; otherwise it stores the value and sets
					// HasRows.
					EmitVariableGet(stage.HasRows);
					Emit(new RaiseErrorIfTrue(PhysicalSchema.DB_STATUS.E_MORE_THAN_ONE_RECORD));
					Emit(stage.Values.First());
					Emit(new VariableSet(Statement.ExpressionResult));
					EmitVariableSet(stage.HasRows, 1);
				}
			} else {
				EmitStageDefaultAction(stage);
			}
		}
		private void EmitStageAction(Stage stage) {
			if(stage.IsLastStage) {
				EmitLastStageAction(stage);
			} else {
				EmitStageDefaultAction(stage);
			}
		}
		/// <summary>
		/// Emits the group-break logic for one row: the first row starts a group, a row whose key
		/// differs from the group variables flushes the previous group and starts a new one, and
		/// end of scan flushes the last group. Aggregates are accumulated for each row under the
		/// _Continue label.
		/// </summary>
		private void EmitAggregationLoop(Stage stage) {
			IBucketMap oldmap = null;
			bool remap = false;
			EmitComment("U4210-03: statement [" + Statement?.ToString() + "] aggregation loop:");
			Check(stage.IsAggregating);
			Check(stage.HasRows != null);
			var flushLabel = CreateStatementLabel(stage.Name + "_Flush");
			var otherLabel = CreateStatementLabel(stage.Name + "_Continue");
			var isnotLabel = CreateStatementLabel(stage.Name + "_NotEof");
			var inforLabel = CreateStatementLabel(stage.Name + "_First");
			// CursorState stays 1 while rows arrive and is set to 0 at EndOfScan, so the code
			// after a flush knows whether to start a new group or stop.
			EmitVariableSet(stage.CursorState, 1);
			EmitVariableGet(stage.HasRows);
			Emit(new BranchIfFalse(inforLabel));
			Emit(new Jump(isnotLabel));
			// This label is reached only when the scan runs out of rows.
			SetLabel(stage.EndOfScan);
			EmitVariableSet(stage.CursorState, 0);
			// With grouping and no rows, no group is emitted; without grouping, control still
			// reaches the flush, so an aggregate over empty input yields one row.
			if(HasGroupVariables) {
				EmitVariableGet(stage.HasRows);
				Emit(new BranchIfFalse(stage.StopLabel));
			}
			Emit(new Jump(flushLabel));
			// Any group variable that differs from the current row's value ends the group.
			SetLabel(isnotLabel);
			if(HasGroupVariables) {
				EmitComment("U4210-09: compare group variables:");
				foreach(var group in GroupVariables) {
					var skipLabel = CreateStatementLabel(stage.Name + "_SKIP_" + group.Index.ToString());
					EmitVariableCompareEqual(group.Variable, group.Value);
					Emit(new BranchIfFalse(flushLabel));
				}
			}

			Emit(new Jump(otherLabel));
			SetLabel(flushLabel);
			// The last stage counts one row per emitted group rather than per input row, which is
			// why HasRowCount is false for aggregating stages; a subquery's value is no row.
			if(stage.IsLastStage && ! stage.IsExpression) {
				Emit(new RowCountIncrement());
			}
			// In a spooler stage the current row already belongs to the next group, or lies past
			// the end, so the flushed row reads the grouping values from the group variables.
			if(! (stage is IterationStage)) {
				oldmap = Context.SetBucketMap(GroupVariables);
				remap = true ;
			}
			EmitStageAction(stage);
			if(remap) {
				Context.SetBucketMap(oldmap);
			}
			// After the final flush at end of scan, the stage stops; otherwise the current row
			// starts the next group.
			Emit(new VariableGet(stage.CursorState));
			Emit(new BranchIfFalse(stage.StopLabel));
			// First row of a group: store its grouping values and reset the aggregates before
			// accumulating this row.
			SetLabel(inforLabel);
			if(HasGroupVariables) {
				EmitComment("U4210-08: update group variables ...");
				foreach(var group in GroupVariables) {
					Emit(group.Value);
					Emit(new VariableSet(group.Variable));
				}
			}
			EmitComment("U4210-07: clear aggregates ...");
			foreach(var aggregate in Statement.Aggregates) {
				aggregate.EmitInitialization(Context);
			}
			SetLabel(otherLabel);
			EmitComment("U4211-06: compute aggregates:\n" + Statement.Aggregates.Select(e => e.Function).ToDebugListing());
			foreach(var aggregate in Statement.Aggregates) {
				aggregate.Emit(Context);
			}
			EmitVariableSet(stage.HasRows,1);
		}
		/// <summary>
		/// Each stage is laid out as its start label, header, body, loop-back and stop label; for
		/// an expression stage, its result is loaded at the end.
		/// </summary>
		private void EmitStage(Stage stage) {
			EmitComment(stage.Name);
			EmitComment(stage.Values.ToDebugListing());
			SetLabel(stage.StartLabel);
			EmitStageHeader(stage);
			if(stage.IsAggregating) {
				EmitAggregationLoop(stage);
			} else {
				EmitStageAction(stage);
			}
			// The bucket map set for a spooler stage applies only to its own body.
			Context.SetBucketMap(null);
			// A quantified stage gets no loop-back jump here, only its stop label.
			if(stage.IsQuantified) {
				SetLabel(stage.StopLabel);
			} else if(stage is IterationStage) {
				// When ContinueLabel and StopLabel differ, the iteration still needs its continue
				// code before the stop label.
				if(ContinueLabel != StopLabel) {
					ContinueLoop();
				}
				SetLabel(StopLabel);
			} else if(stage is SpoolerStage stash) {
				Emit(new Jump(stash.LoopLabel)) ;
				SetLabel(stage.StopLabel);
			}
			// Only stages that opened a record set header close it, and only the last stage
			// completes the row count.
			if(stage.RSHeader != null) {
				Emit(new RecordSetComplete());
				if(stage.IsLastStage) {
					Emit(new RowCountComplete());
				}
			}

			// For an aggregating expression stage, the first value is the aggregate, which already
			// holds the result.
			if(stage.IsExpression) {
				EmitComment("-- E4216-04: expression result: ");

				if(stage.IsQuantified) {
					EmitVariableGet(Statement.QuantificationResult);
				} else if(stage.IsAggregating) {
					Emit(stage.Values.First());
				} else {
					EmitVariableGet(Statement.ExpressionResult);
				}
			}
		}

		private readonly Lazy<Stage[]> _stages;
		private readonly Lazy<GroupVariableMap> _groupvars;
		protected Stage[] Stages {
			get => _stages.Value;
		}
		protected GroupVariableMap GroupVariables {
			get => _groupvars.Value;
		}
		/// <summary>
		/// False when no stage groups, such as an ungrouped aggregate, which then skips the
		/// group-key comparison and update.
		/// </summary>
		protected bool HasGroupVariables {
			get => 0 < GroupVariables.Count;
		}

		/// <summary>
		/// Redirects references to the previous stage's buckets into columns of the current spooler
		/// row.
		/// </summary>
		private class SpoolerBucketMap
		: IBucketMap {
			public Bucket[] Buckets {
				get => Spooler.Fields;
			}
			public SpoolerCreate Spooler {
				get;
			}
			public SpoolerBucketMap(SpoolerCreate spooler) {
				Spooler = spooler ;
			}
			public Bucket TryGetReplacement(Bucket argument) {
				var index = IndexOfBucket(argument);
				if(index >= 0) {
					// Spooler columns are numbered from 1, so the bucket at Fields[2] becomes
					// column 3.
					argument = new SpoolerColumn(Spooler, 1 + index);
				} else {
					Log.Restraint("R4238-01: spooler [{0}] bucket [{1}] was not mapped.\n", this.Spooler, argument);
				}
				return argument;
			}
			private int IndexOfBucket(Bucket argument) {
				var result = -1;
				for(var i = 0; i < Buckets.Length; ++i) {
					// Matching is by reference identity, so an equal but distinct bucket is not
					// mapped.
					if(ReferenceEquals(Buckets[i],argument)) {
						result = i;
						break;
					}
				}
				return result;
			}
		}
		protected class GroupVariable {
			public IDataType DataType {
				get => Variable.DataType;
			}
			public int Index {
				get;
			}
			public Bucket Value {
				get;
			}
			public IVariable Variable {
				get;
			}
			public GroupVariable(int index, Bucket value, IVariable variable) {
				Index = index ;
				Value = value ;
				Variable = variable ;
			}
		}
		/// <summary>
		/// Replaces each grouping-value bucket, matched by reference, with a reference to the
		/// variable holding the current group's key; other buckets are returned unchanged.
		/// </summary>
		protected class GroupVariableMap
		: List<GroupVariable>
		, IBucketMap {
			public Bucket TryGetReplacement(Bucket argument) {
				var result = argument;
				var match = this.Where(g => ReferenceEquals(g.Value, argument)).FirstOrDefault();
				if(match != null) {
					result = new VariableReference((Variable)match.Variable);
				}
				return result;
			}
		}
	}
}
