/*
 * Collects a statement's table aliases, table sources, subqueries, condition, grouping and
 * ordering during parsing, then resolves them once Validate has stored the procedure resolution
 * context. The derived collections (tables, sources, included subqueries, ordering values and the
 * query plan) are lazy and are built on first read from that context. For that reason, the methods
 * that add tables, sources and subqueries check that validation has not happened yet. The
 * statement also acts as the resolution context for its own parts, looking up columns and aliases
 * in its given tables and falling back to a parent context if one is supplied. Variables are
 * allocated from the plan before Emit hands the statement to a generator.
 */
using Common;
using SOLDATRA.Extensions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLDATRA.QueryPlanning;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Queries.Sources;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Language.Relations.Abstract;
using System.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Language.DQL;
using SOLDATRA.Parser.Generate;

namespace SOLDATRA.Language.Statements.Abstract
{
	/// <summary>
	/// DataStatement을 구성하는
	///		1. 전체 테이블, 2. SubQuery Manager, 3. 조건영역을 정의한다.
	/// </summary>
	abstract class DataStatement : Statement, IParentResolutionContext, ISQLAliasResolutionContext, ISQLColumnResolutionContext, ISQLTableResolutionContext, ISQLProcedureResolutionContext
	{
		/// <summary>
		/// Three states, so the first SetAggregate call fixes the statement's mode and any later
		/// conflicting call throws.
		/// </summary>
		private enum Aggregation
		{
			undefined,
			noaggregate,
			aggregate,
		}

		#region 1. 전체 테이블 컬렉션

		/// <summary>
		/// Set at most once through SetAffectedTable; GetColumn uses it to settle ambiguous column
		/// names.
		/// </summary>
		ITableAlias														_affectedtable;

		private Aggregation												_astate = Aggregation.undefined;
		protected List<Aggregate>										_aggregates = new List<Aggregate>();

		readonly Lazy<QueryPlanning.Plan>								_queryplan;
		readonly List<ITableAlias>                                      _giventables = new List<ITableAlias>();
		readonly Lazy<ITableAlias[]>                                    _tables;
		readonly List<ITableSource>										_givensources = new List<ITableSource>();
		readonly Lazy<ITableSource[]>									_sources;

		/// <summary>
		/// where / having 조건절 표현식.
		/// </summary>
		readonly AllCondition											_condition = new AllCondition();

		/// <summary>
		/// Subqueries register themselves here when they are constructed with this statement as
		/// parent.
		/// </summary>
		readonly List<ISubQueryStatement>                               _givensubqueries = new List<ISubQueryStatement>();
		/// <summary>
		/// Only the subqueries that the condition marks as includeable; their tables and sources
		/// are merged into this statement.
		/// </summary>
		readonly Lazy<ISubQueryStatement[]>                             _includedsubqueries;

		/// <summary>
		/// group by 표현식.
		/// </summary>
		public GroupingExpression Grouping { get; private set; }

		readonly Lazy<ValueList>										_orderingvalues;
		public ValueList												OrderingValues { get { return _orderingvalues.Value; } }
		public	OrderingExpression										Ordering { get; private set; }
		public	ValueList												Values { get; set; }
		public	IVariable												ExpressionResult { get; set; }

		/// <summary>
		/// 집계함수 사용 여부.
		/// </summary>
		public bool IsAggregate
		{
			get { return _astate == Aggregation.aggregate; }
		}
		public virtual bool IsAssignment
		{
			get { return false; }
		}
		public virtual bool IsQuantified
		{
			get { return false; }
		}
		public virtual bool IsExpression
		{
			get { return false; }
		}
		public IVariable QuantificationResult { get; set; }
		public ITableAlias AffectedTable
		{
			get { return _affectedtable; }
		}

		/// <summary>
		/// Returns aggregation function calls.
		/// </summary>
		public IEnumerable<Aggregate> Aggregates
		{
			get { return _aggregates; }
		}
		public QueryPlanning.Plan QueryPlan
		{
			get { return _queryplan.Value; }
		}
		public IEnumerable<ITableAlias> AllTables
		{
			get { return Tables.Union(Sources.SelectMany((s) => s.Tables)); }
		}

		public  string Name
		{
			get { return "(" + this.GetType().Name + ")"; }
		}

		/// <summary>
		/// The provided rowcount limit. null, if not present.
		/// </summary>
		public Bucket RowCountLimit { get; set; }

		public IEnumerable<ITableSource> Sources
		{
			get { return _sources.Value; }
		}
		public IEnumerable<ITableAlias> Tables
		{
			get { return _tables.Value; }
		}
		public IEnumerable<ISubQueryStatement> IncludedSubQueries
		{
			get { return _includedsubqueries.Value; }
		}
		public AllCondition Condition
		{
			get { return _condition; }
		}

        /// <summary>
        /// Null by default, so column and alias lookups fail instead of searching outward unless a
        /// derived class supplies a parent.
        /// </summary>
        protected virtual IParentResolutionContext ParentRC => null;

		protected ISQLResolutionContext ProcedureRC { get; private set; }
		protected bool WasValidated => ProcedureRC != null;

		/// <summary>
		/// Initializes the statement components.
		/// </summary>
		protected DataStatement()
		{
			// Each factory runs once on first read and its result is kept, so later additions are
			// not seen; the factories also depend on each other, since tables and sources read the
			// included subqueries and the plan reads tables and sources.
			_includedsubqueries = new Lazy<ISubQueryStatement[]>(ValidateIncludedSubQueries);
			_queryplan = new Lazy<QueryPlanning.Plan>(ValidateQueryPlan);

			_orderingvalues = new Lazy<ValueList>(ValidateOrderingValues);
			_tables = new Lazy<ITableAlias[]>(ValidateTables);
			_sources = new Lazy<ITableSource[]>(ValidateSources);
		}

	    #endregion
		
		protected void TracePlan(string message, params object[] data)
		{
			// Logs only when compile-time or query-plan tracing is enabled.
			if (this.Verbose)
				Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

	    /// <summary>
	    /// aggregate 
	    /// </summary>
	    public void SetAggregate(bool isaggregate)
		{
			var a = isaggregate ? Aggregation.aggregate : Aggregation.noaggregate;

			// Example: SetAggregate(false) fixes the state to noaggregate; repeating false does
			// nothing, but a later AddAggregate calls SetAggregate(true) and throws the mismatch.
			if (_astate == Aggregation.undefined)
			{
				this.Trace("R4204-20: aggregate state -> [" + a.ToString() + "]");
				_astate = a;
			}
			else if (_astate != a)
			{
				throw new InvalidOperationException("E4203-11: aggregate function mismatch.");
			}
		}

		public void SetOrdering(OrderingExpression list)
		{
			Ordering = list;
		}
		public void SetGrouping(GroupingExpression list)
		{
			Grouping = list;
		}

		public void AddAggregate(AggregateFunction aggfunc)
		{
			SetAggregate(true);
			_aggregates.Add(new Aggregate(aggfunc));
		}

        /// <summary>
        /// 하위 SQL문을 추가
        /// </summary>
		public virtual void AddSubQuery(SubQueryStatement query)
		{
			RuntimeChecking.Check(ProcedureRC == null);
            _givensubqueries.Add(query);
		}

		public void AddTableSource(ITableSource source)
		{
			RuntimeChecking.Check(ProcedureRC == null);
			_givensources.Add(source);
			// Each table of the source also becomes a given table, so column and alias lookups can
			// find it.
			foreach (var t in source.Tables)
			{
				AddTable(t);
			}
		}

        /// <summary>
        /// 단일 조건 버켓을 추가한다.
        /// </summary>
		public virtual void AddCondition(Bucket bucket)
		{
			// After Validate has run it will not run again, so a condition added later is
			// validated right away and replaced by the returned bucket.
			if (ProcedureRC != null)
				bucket = ProcedureRC.ValidateBucket(bucket);
			_condition.AddRelation(bucket);
		}

		public virtual void AddTable(ITableAlias alias)
		{
			RuntimeChecking.Check(ProcedureRC == null);
			// Marks this statement as the alias's origin before registering it.
			alias.SetOrigin(this);
			_giventables.Add(alias);
		}

		public void SetAffectedTable(ITableAlias value)
		{
			RuntimeChecking.Check(ProcedureRC == null);
			RuntimeChecking.Check(_affectedtable == null, "E4196-04: affected table was already set.");

			_affectedtable = value;
			// The affected table may already be registered, for example through a table source;
			// the check avoids adding it twice.
			if (!_giventables.Contains(_affectedtable))
				AddTable(value);
		}

		public override void AllocateVariables(StatementContext context)
		{
			base.AllocateVariables(context);
			// Reading QueryPlan builds the plan on first use; it is null for a subquery that its
			// outer relation plans.
			var query = QueryPlan;
			if (query != null)
			{
				query.AllocateVariables(context);
			}
			foreach (var q in _givensubqueries.OfType<SubQueryStatement>())
				q.AllocateVariables(context);
			// A quantified statement gets one integer result variable and takes precedence over
			// aggregation. Otherwise each aggregate gets a variable named after the statement ID
			// and its position, e.g. statement 7 with two aggregates gets $L7_AGG_0 and $L7_AGG_1.
			if (this.IsQuantified)
				QuantificationResult = context.AllocateVariable(Factory.DataTypeFactory.INT, "$L" + this.ID + "_Quantified");
			else
			if (this.IsAggregate)
			{
				int index = 0;
				foreach (var a in this.Aggregates)
					a.Variable = context.AllocateVariable(a.DataType, "$L" + this.ID + "_AGG_" + (index++).ToString());
			}
		}

        /// <summary>
        /// 유효성 검사
        /// </summary>
		public override void Validate(ISQLResolutionContext rc)
		{
			// Only the first call does anything. ProcedureRC is set before the parts are
			// validated, because subqueries and conditions resolve through this statement's
			// GetColumn, which requires it to be set.
			if (this.ProcedureRC == null)
			{
				this.ProcedureRC = rc;

		        foreach (var t in _giventables)
					rc.Validate(t);
				foreach (SubQueryStatement q in _givensubqueries)
					q.Validate(this);

				Condition?.Validate(this);
				Ordering?.Validate(this);
				Grouping?.Validate(this);
			}
		}

		private ITableAlias ValidateTable(ITableAlias argument)
		{
			ProcedureRC.Validate(argument);
			return argument;
		}

		private ITableAlias[] ValidateTables()
		{
			RuntimeChecking.Check(ProcedureRC != null);

            // Given tables are validated through the stored context and followed by the tables of
            // included subqueries, so those appear in this statement's table list.
            return _giventables.Select((t) => ValidateTable(t)).Concat(IncludedSubQueries.OfType<SubQueryStatement>().SelectMany<SubQueryStatement, ITableAlias>((q) => q.Tables)).ToArray();
		}

		private ITableSource ValidateSource(ITableSource argument)
		{
			this.Validate(argument);
			return argument;
		}

		private ITableSource[] ValidateSources()
		{
			// Given sources are validated with this statement as context, and each included
			// subquery is wrapped as a subquery table source.
			var sources = _givensources.Select(ValidateSource).Concat(IncludedSubQueries.Select((q) => new SubQueryTableSource(q))).ToArray();

		    this.Trace("M4201-17: statement [" + this + "] using sources:", sources.Select((s) => string.Format("[{0,-40}] {1}", s, s.GetConditions().ToSQL())).ToSeparatorList("\n"));

            return sources;
		}

		private ISubQueryStatement[] ValidateIncludedSubQueries()
		{
			// A subquery never pulls nested subqueries into itself.
			if (this is SubQueryStatement)
				return new SubQueryStatement[0];
			else
				return Condition.SelectIncludeableSubQueryRelations().Select((r) => r.Query).OfType<SubQueryStatement>().ToArray();
		}

		private ValueList ValidateOrderingValues()
		{
			// An empty list when there is no ordering; otherwise the expressions of the ordering
			// items in order.
			return Ordering == null ?
				new ValueList() :
				new ValueList(
					from e in Ordering
					select (Bucket)e.Expression);
		}

		public override void Emit(StatementContext context)
		{
			// The generator is chosen from the context and this statement's kind.
			GeneratorSelector.Select(context, this).Generate();
		}

		protected virtual Plan ValidateQueryPlan()
        {
            Plan ret;
            SubQueryStatement subq = this as SubQueryStatement;
            // A subquery that is part of a nested iteration gets no plan of its own. Any other
            // statement gets an index-selection plan built from its tables, sources, condition,
            // grouping and ordering; the plan is traced and then passed through the ValidatePlan
            // hook.
            if (subq != null && subq.IsPartOfNestedIteration)
            {
                ret = null;
            }
            else
            {
                ret = new IndexSelector().WithTables(Tables).WithSources(Sources).WithCondition(Condition).WithGrouping(Grouping).WithOrdering(Ordering).Plan;
                this.TracePlan("M2138-02: generated query plan for [" + this + "]:", GetReparseableString(), ret.ToDebugString());
                ret = this.ValidatePlan(ret);
            }
            return ret;
        }

        protected void BuildSubQueryPlans()
        {
        }

		/// <summary>
		/// Hook for derived statements to adjust or replace the generated plan; by default the plan
		/// is returned unchanged.
		/// </summary>
		protected virtual Plan ValidatePlan(Plan plan)
        {
            return plan;
        }

        #region ISQLSearchContext

        public IColumn GetColumn(object argument)
		{
			RuntimeChecking.Check(this.ProcedureRC != null);

			string name = null;
			switch (argument)
			{
				case string a:
					name = a;
					break;
                case ColumnReference reference:
					name = reference.Name;
					break;
				case null:
					throw new ArgumentNullException("argument");
				default:
					throw new ArgumentException("E424-05: column argument [" + argument + "] was not accepted.");
			}

			// Searches only this statement's given tables, keeping the non-null matches.
			var c = (from t in _giventables select t.GetQueryColumn(name, false)).OfType<IQueryColumn>().ToList();
			var n = c.Count();

			IColumn ret = null;
			// No match falls back to the parent context when there is one. Several matches resolve
			// to the column of the affected table, e.g. with affected table t joined to u and both
			// having id, id resolves to t.id; otherwise the name is reported as ambiguous.
			if (n == 0 && ParentRC != null)
			{
				ret = ParentRC.GetColumn(name);
			}
			else if (n == 0)
				throw new ParserStatusException(DB_STATUS.E_COLUMN_UNRESOLVED, "E4242-03: unresolved column reference " + name.Quote() + ".");
			else if (n == 1)
				ret = c.First();
			else
			{
				ret = c.Where((col) => col.Alias == this.AffectedTable).FirstOrDefault();
				if (ret == null)
					throw new ParserStatusException(DB_STATUS.E_COLUMN_AMBIGOUS, "E4242-04: ambigous column reference " + name.Quote() + ", could be one of: " + c.ToSeparatorList(null) + ".");
			}
			return ret;
		}

		public ITableDefinition GetTable(object tablename)
		{
			// Delegates to the stored context, so Validate must have run first; GetProcedure does
			// the same.
			return ProcedureRC.GetTable(tablename);
		}

		#endregion

		#region ISQLAliasResolutionContext Members

		public ITableAlias GetAlias(object argument)
		{
			string bind;
			switch (argument)
			{
				case string b:
					bind = b;
					break;
				default:
					throw new ArgumentException("E2461-16: SOLDATRA: string argument required.");
			}

			// No match defers to the parent context when there is one; more than one match is
			// ambiguous, and no match without a parent is unresolved.
			var t = _giventables.Where((alias) => alias.MatchName(bind)).ToList();
			var n = t.Count();
			if (n == 0 && ParentRC != null)
				return ParentRC.GetAlias(argument);
			if (1 < n)
				throw new ParserStatusException(DB_STATUS.E_TABLE_AMBIGOUS, "E2461-17: SOLDATRA: ambigous table reference " + bind.Quote() + ".");
			else if (n == 0)
				throw new ParserStatusException(DB_STATUS.E_TABLE_UNRESOLVED, "E2461-18: SOLDATRA: unresolved table reference " + bind.Quote() + ".");
			return t.First();
		}

		#endregion

		#region ISQLProcedureResolutionContext Members

		public IProcedure GetProcedure(string procname)
		{
			return this.ProcedureRC.GetProcedure(procname);
		}

		#endregion
	}
}
