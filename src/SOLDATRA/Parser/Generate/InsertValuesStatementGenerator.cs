/*
 * Generates code for an insert without a source query as one straight sequence: it opens a cursor
 * on the target table, binds the statement's pairs into the insert buffer, inserts one row and
 * closes the cursor. Bindings must come after the open and before the insert.
 */
namespace SOLDATRA.Parser.Generate
{
    using SOLDATRA.Interfaces;
    using SOLDATRA.PhysicalSchema;
    using SOLDATRA.Language;
    using SOLDATRA.Language.DML;
    using SOLDATRA.Op.Cursor;

    internal class InsertValuesStatementGenerator : StatementGenerator, IStatementGenerator
    {
        protected InsertStatement InsertStatement { get; }
        public InsertValuesStatementGenerator(StatementContext context, InsertStatement statement) : base(context, statement)
        {
            this.InsertStatement = statement;
        }
        public override void Generate()
        {
            CursorOpen cursorOpen = new CursorOpen(this.InsertStatement.AffectedTable, null, false);
            this.Emit(cursorOpen);
            this.EmitCursorSetBindings(cursorOpen, this.InsertStatement.Pairs, CursorDataClass.Insert);
            this.Emit(new CursorInsert(cursorOpen, CursorDataClass.Insert));
            this.Emit(new CursorClose(cursorOpen));
        }
    }
}
