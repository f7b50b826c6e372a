/*
 * Generates code for an insert whose rows come from a query. It reuses the select generator's loop
 * and replaces its per-row last stage with an insert into the target table. A cursor on the target
 * is opened before the base class opens the query's cursors and closed after they are released, so
 * it stays open for the whole loop. When the query reads the same table it inserts into, the
 * target alias is flagged as needing a spooler, and a nested-iteration plan is wrapped in
 * Spooling.
 */
namespace SOLDATRA.Parser.Generate
{
    using SOLDATRA.LogicalSchema;
    using SOLDATRA.Op.Cursor;
    using SOLDATRA.PhysicalSchema;
    using SOLDATRA.QueryPlanning;
    using SOLDATRA.QueryPlanning.Plans;
    using SOLDATRA.Language;
    using SOLDATRA.Language.DML;
    using SOLDATRA.Language.Statements.Abstract;

    internal class InsertSelectStatementGenerator : SelectStatementGenerator4205
    {
        protected ITableAlias Table
        {
            get
            {
                return this.InsertStatement.AffectedTable;
            }
        }
        public InsertStatement InsertStatement { get; }
        protected CursorOpen Cursor { get; private set; }
        public bool RequireSpooler
        {
            get
            {
                return this.Table.RequireSpooler;
            }
        }
        public InsertSelectStatementGenerator(StatementContext context, InsertStatement statement, DataQueryStatement query) : base(context, query)
        {
            this.InsertStatement = statement;
            this.Check(!query.IsAssignment, null);
            // Compares underlying tables, not aliases: INSERT INTO T SELECT ... FROM T AS x sets
            // the flag because x.Table equals the target's Table.
            this.Table.RequireSpooler = System.Linq.Enumerable.Any<ITableAlias>(query.AllTables, (ITableAlias t) => t.Table == this.Table.Table);
        }
        /// <summary>
        /// The target cursor is emitted before the base cursors, and ReleaseCursors closes it after
        /// them, so it wraps every cursor of the source loop.
        /// </summary>
        protected override void AllocateCursors()
        {
            this.Emit(this.Cursor = new CursorOpen(this.Table, null, false));
            base.AllocateCursors();
        }
        protected override void ReleaseCursors()
        {
            base.ReleaseCursors();
            this.Emit(new CursorClose(this.Cursor));
        }
        protected override Plan ValidateQueryPlan()
        {
            Plan plan = base.ValidateQueryPlan();
            // Only a NestedIteration plan is wrapped; any other plan type is returned unchanged
            // even when a spooler is required.
            if (this.RequireSpooler && plan is NestedIteration)
            {
                plan = new Spooling(plan, null);
            }
            return plan;
        }
        protected override void EmitLastStageAction(SelectStatementGenerator4205.Stage stage)
        {
            // Emitted once per produced row: the insert's column/value pairs are bound to the
            // cursor's insert buffer first, then the row is inserted.
            this.EmitCursorSetBindings(this.Cursor, this.InsertStatement.Pairs, CursorDataClass.Insert);
            this.Emit(new CursorInsert(this.Cursor, CursorDataClass.Insert));
        }
    }
}
