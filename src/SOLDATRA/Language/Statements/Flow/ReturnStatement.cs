/*
 * RETURN statement that evaluates its expression, stores the result in the context's return value
 * variable and jumps to the context's return label.
 */
using SOLDATRA;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Flow;
using SOLDATRA.Op.Variables;

namespace SOLDATRA.Language.Statements.Flow
{
	class ReturnStatement : FlowStatement
	{
		public Bucket Expression
		{
			get;
		}





		public ReturnStatement(Bucket expression)
		{
			// A bare RETURN gets Constant.Zero, so Expression is never null afterwards.
			Expression = expression ?? Constant.Zero;
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Append("RETURN ");
			Expression.GetReparseableString(sb);
		}


		public override void Validate(ISQLResolutionContext nc)
		{
			base.Validate(nc);

			Expression.Validate(nc);
		}


		public override void Emit(StatementContext context)
		{
			context.Emit(Expression);
			// The evaluated value is stored by VariableSet before the jump leaves the statement.
			context.Emit(new VariableSet(context.ReturnValue));
			context.Emit(new Jump(context.ReturnLabel));
		}

		public override void AllocateVariables(StatementContext context)
		{
			Expression.AllocateVariables(context);
		}

	}
}
