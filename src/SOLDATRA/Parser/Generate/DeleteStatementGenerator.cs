using System;
using SOLDATRA.Language;
using SOLDATRA.Language.DML;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Cursor;

namespace SOLDATRA.Parser.Generate
{
	/// <summary>
	/// Generates a DELETE: the rows are found as a SELECT finds them, and each row that reaches
	/// the last stage is deleted through the cursor of the affected table.
	/// </summary>
	internal class DeleteStatementGenerator : SelectStatementGenerator4205
	{
		private readonly Lazy<CursorOpen> _cursor;

		protected CursorOpen Cursor => _cursor.Value;

		protected ITableAlias Table => DeleteStatement.AffectedTable;

		public DeleteStatement DeleteStatement { get; }

		public DeleteStatementGenerator(StatementContext context, DeleteStatement statement)
			: base(context, statement)
		{
			DeleteStatement = statement;
			_cursor = new Lazy<CursorOpen>(() => Context.GetCursor(Table));
		}

		protected override void EmitLastStageAction(Stage stage)
		{
			Emit(new CursorDelete(Cursor));
		}
	}
}
