/*
 * Diagnostic PRINT statement. Its expression, which may be any object, is validated and replaced
 * through the context, then emitted followed by a Print operation.
 */
using Common;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Op;
using SOLDATRA.Op.Statements;
using System.Collections.Generic;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Extensions;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Statements.Diagnostics
{
	class PrintStatement : Statement, IBucketContainer
	{
		public object Expression { get; private set; }

		public PrintStatement(object expression)
		{
			Expression = expression;
		}

		public IEnumerable<Bucket> GetDescendants()
		{
			// Only a Bucket expression is reported as a descendant; any other value yields
			// nothing.
			if (Expression is Bucket b)
			{
				yield return b;
			}
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Append("PRINT ");
			sb.Write(Expression);
		}



		public override void Validate(ISQLResolutionContext nc)
		{
			Expression = nc.Validate(Expression);
		}


		public override void Emit(StatementContext context)
		{
			context.Emit(Expression);
			context.Emit(new Print());
		}

		public override void AllocateVariables(StatementContext context)
		{
			(Expression as Bucket)?.AllocateVariables(context);
		}


	}
}
