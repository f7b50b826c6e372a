/*
 * Diagnostic statement that dumps a table. It validates the table alias against the resolution
 * context, then emits a single DumpTable operation carrying the alias's table and the index given
 * at construction.
 */
using Common;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Op;
using SOLDATRA.Op.Statements;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Statements.Diagnostics
{
	class DumpTableStatement : Statement
	{
		private readonly ITableAlias _table;
		private readonly int _index;

		public DumpTableStatement(ITableAlias table, int index)
		{
			_table = table;
			_index = index;
		}

		public override void Validate(ISQLResolutionContext nc)
		{
			nc.Validate(_table);
			base.Validate(nc);
		}

		public override void Emit(StatementContext context)
		{
			context.Emit(new DumpTable(_table.Table, _index));
		}

	}
}
