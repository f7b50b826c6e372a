/*
 * Compiles GOTO into a jump to a label obtained from the statement context by its identifier text,
 * and writes it back as GOTO plus that name.
 */
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Exceptions;
using SOLDATRA.Tokens;
using SOLDATRA.Op.Flow;

namespace SOLDATRA.Language.Statements.Flow
{
  internal class GotoStatement : FlowStatement
  {
    public Identifier Label { get; }

    public GotoStatement(Identifier label)
    {
      this.Label = label;
    }

    public override void Emit(StatementContext context)
    {
      // GotoStatement and LabelStatement both call CreateLabel with the identifier text, so the
      // jump reaches its target only through that shared name.
      context.Emit(new Jump(context.CreateLabel(this.Label.Value)));
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
      sb.Append("GOTO " + Label.Value);
    }
  }
}
