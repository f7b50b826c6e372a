/*
 * Statement with an empty Emit, so it adds no operations to generated code.
 */
using Common;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Op;
using SOLDATRA.Op.Statements;

namespace SOLDATRA.Language.Statements.Diagnostics
{
	class SpecificStatement : Statement
	{

		public override void Emit(StatementContext context)
		{
		}

	}
}
