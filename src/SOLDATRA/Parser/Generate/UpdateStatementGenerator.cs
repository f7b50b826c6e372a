/*
 * Generates an UPDATE on top of the select generator's iteration. Bindings, spooling values and
 * the target cursor are each resolved on first use. When the affected table needs a spooler, the
 * base plan is wrapped in Spooling and each iteration carries a full row: the bound value for a
 * SET column, the current column value for the rest. Each stage's default action ends by deleting
 * the current row through the cursor. In the spooling case the last stage inserts a new row from
 * the spooled fields; otherwise it sets the bound columns and updates in place.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SOLDATRA.Language.DML;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Cursor;
using SOLDATRA.Op.Spooler;
using SOLDATRA.Op.Variables;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.QueryPlanning;
using SOLDATRA.QueryPlanning.Plans;
using SOLDATRA.Language;
using Bucket = SOLDATRA.Language.Bucket;

namespace SOLDATRA.Parser.Generate
{
	internal class UpdateStatementGenerator : SelectStatementGenerator4205
	{
		/// <summary>
		/// Each value is computed on its first read rather than in the constructor, then reused.
		/// </summary>
		private readonly Lazy<ColumnValueBinding[]> _bindings;
		private readonly Lazy<Bucket[]> _spoolingvalues;
		private readonly Lazy<CursorOpen> _cursor;

		protected ColumnValueBinding[] Bindings
		{
			get { return _bindings.Value; }
		}

		protected CursorOpen Cursor
		{
			get { return _cursor.Value; }
		}

		protected IEnumerable<Bucket> SpoolingValues
		{
			get { return _spoolingvalues.Value; }
		}

		/// <summary>
		/// True only when ValidateQueryPlan wrapped the plan, i.e. when
		/// AffectedTable.RequireSpooler held.
		/// </summary>
		protected bool RequireSpooler
		{
			get { return QueryPlan is Spooling; }
		}

		protected ITableAlias Table
		{
			get { return UpdateStatement.AffectedTable; }
		}

		public UpdateStatement UpdateStatement { get; }

		public UpdateStatementGenerator(StatementContext context, UpdateStatement statement)
			: base(context, statement)
		{
			UpdateStatement = statement;
			_bindings = new Lazy<ColumnValueBinding[]>(ValidateBindings);
			_spoolingvalues = new Lazy<Bucket[]>(() => ValidateSpoolingValues().ToArray());
			_cursor = new System.Lazy<CursorOpen>(ValidateCursor);
		}

		private ColumnValueBinding[] ValidateBindings()
		{
			// Every SET value must be a column binding; anything else fails this check rather than
			// being dropped.
			Check(Statement.Values.All(e => e is ColumnValueBinding));
			var bindings = Statement.Values.OfType<ColumnValueBinding>().ToArray();
			return bindings;
		}

		private CursorOpen ValidateCursor()
		{
			return Context.GetCursor(Table);
		}

		/// <summary>
		/// Yields one value per table column, in column order. E.g. columns (a, b, c) with SET b =
		/// 5 yield a's query column, 5, then c's query column. If a column is bound twice, the
		/// first binding wins.
		/// </summary>
		private IEnumerable<Bucket> ValidateSpoolingValues()
		{
			foreach (var column in Table.Table.Columns)
			{
				var binding = Bindings.Where(e => e.Column == column).FirstOrDefault();
				if (binding != null)
				{
					yield return binding.Value;
				}
				else
				{
					yield return (QueryColumn)Table.GetQueryColumn(column, true);
				}
			}
		}

		protected override Plan ValidateQueryPlan()
		{
			var qp = base.ValidateQueryPlan();
			if (UpdateStatement.AffectedTable.RequireSpooler)
			{
				qp = new Spooling(qp);
			}
			return qp;
		}

		protected override IterationValueList ValidateIterationValues()
		{
			IterationValueList iterationValues;
			if (RequireSpooler)
			{
				iterationValues = new IterationValueList(SpoolingValues);
			}
			else
			{
				iterationValues = base.ValidateIterationValues();
			}
			return iterationValues;
		}

		/// <summary>
		/// The base action runs first, and the current row is then deleted through the cursor.
		/// </summary>
		protected override void EmitStageDefaultAction(Stage stage)
		{
			base.EmitStageDefaultAction(stage);
			Emit(new CursorDelete(Cursor));
		}

		protected override void EmitLastStageAction(Stage stage)
		{
			var spoolingstage = stage as SpoolingStage;
			if (spoolingstage != null)
			{
				// Copies every column by ColumnId from the spooler into the cursor's insert
				// fields, then inserts with the InsertIdentity data class.
				foreach (var probe in Table.Table.Columns)
				{
					Emit(new SpoolerGetField(spoolingstage.Spooler, probe.ColumnId));
					Emit(new CursorSetField(Cursor, probe, CursorDataClass.Insert));
				}
				Emit(new CursorInsert(Cursor, CursorDataClass.InsertIdentity));
			}
			else
			{
				// Without spooling, only the bound columns are set, using the Table data class,
				// and the row is updated in place.
				EmitCursorSetBindings(Cursor, Bindings, CursorDataClass.Table);
				Emit(new CursorUpdate(Cursor));
			}
		}
	}
}
