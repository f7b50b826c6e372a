/*
 * Represents an IF with an optional ELSE. Validation resolves the condition and both branches, and
 * variable allocation walks the same parts. Emission turns them into a conditional jump and an
 * unconditional jump around labelled blocks. The condition is emitted first so that BranchIfFalse
 * can consume its result.
 */
using SOLDATRA.Language.Expressions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Extensions;
using SOLDATRA.Op.Flow;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Statements.Flow
{
  internal class IfStatement : FlowStatement
  {
    public Bucket Condition { get; set; }

    public IStatement IfBranch { get; set; }

    public IStatement ElseBranch { get; set; }

    public override void GetReparseableString(IRewriteContext sb)
    {
      sb.Write("IF ");
      sb.Write(this.Condition);
      sb.Write(" ");
      sb.Write(this.IfBranch);
      if (this.ElseBranch != null)
      {
        sb.Write(" ELSE");
        sb.Write(this.ElseBranch);
      }
    }

    public override void Validate(ISQLResolutionContext nc)
    {
      // The resolved bucket replaces the parsed condition, so later allocation and emission use
      // the resolved form.
      this.Condition = nc.ValidateBucket(this.Condition);
      nc.Validate(this.IfBranch);
      if (this.ElseBranch != null)
        nc.Validate(this.ElseBranch);
    }

    public override void AllocateVariables(StatementContext context)
    {
      Condition.AllocateVariables(context);
      (IfBranch as IAllocateVariables)?.AllocateVariables(context);
      (ElseBranch as IAllocateVariables)?.AllocateVariables(context);
    }

    public override void Emit(StatementContext context)
    {
      var exit = (Op.Label)context.CreateLabel(this, "exit");
      context.Emit(Condition);
      // Without ELSE the layout is: condition, BranchIfFalse exit, if-branch, exit label.
      if (this.ElseBranch == null)
      {
        context.Emit(new BranchIfFalse(exit));
        context.Emit(IfBranch);
        context.SetLabel(exit);
        return;
      }
      // With ELSE the layout is: condition, BranchIfFalse else, if-branch, Jump exit, else label,
      // else-branch, exit label. The jump keeps the if-branch from falling through into the
      // else-branch.
      var elsebranch = (Op.Label)context.CreateLabel(this, "else");
      context.Emit(new BranchIfFalse(elsebranch));
      context.Emit(IfBranch);
      context.Emit(new Jump(exit));
      context.SetLabel(elsebranch);
      context.Emit(ElseBranch);
      context.SetLabel(exit);
    }
  }
}
