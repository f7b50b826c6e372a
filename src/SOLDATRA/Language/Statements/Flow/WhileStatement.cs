/*
 * WHILE loop statement that validates its condition and body, then emits them as a loop tested at
 * the top. The loop sits between two labels created during Emit and exposed as Continue and Exit.
 */
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Op;
using SOLDATRA.Op.Flow;
using SOLDATRA.LogicalSchema;
using Common;

namespace SOLDATRA.Language.Statements.Flow
{
	class WhileStatement : FlowStatement, IBreakableStatement
	{
		public Bucket Condition { get; set; }
		public IStatement InnerStatement { get; set; }

		/// <summary>
		/// Exit and Continue stay unset until Emit creates them.
		/// </summary>
		public Label Exit { get; private set; }
		public Label Continue { get; private set; }

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Append("WHILE ");
			Condition.GetReparseableString(sb);
			InnerStatement.GetReparseableString(sb);
		}


		public override void AllocateVariables(StatementContext context)
		{
			(Condition as IAllocateVariables)?.AllocateVariables(context);
			(InnerStatement as IAllocateVariables)?.AllocateVariables(context);
		}


		public override void Validate(ISQLResolutionContext ns)
		{
			Condition = ns.ValidateBucket(Condition);
			ns.Validate(InnerStatement);
		}


		public override void Emit(StatementContext context)
		{
			// The layout is: start label, condition, branch to exit when false, body, jump back to
			// start, exit label. A condition that is false on the first test skips the body
			// entirely.
			Continue = context.CreateLabel(this, "start");
			Exit = context.CreateLabel(this, "exit");

			context.SetLabel(Continue);
			context.Emit(Condition);
			context.Emit(new BranchIfFalse(Exit));
			context.Emit(InnerStatement);
			context.Emit(new Jump(Continue));
			context.SetLabel(Exit);

		}

	}
}
