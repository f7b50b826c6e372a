/*
 * Marks a named position in the emitted code where GOTO jumps land. It fetches the label for its
 * identifier text from the context and places it at the current emit point.
 */
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Statements.Flow
{
  internal class LabelStatement : FlowStatement
  {
    public Identifier Label { get; }

    public LabelStatement(Identifier label)
    {
      this.Label = label;
    }

    public override void Emit(StatementContext context)
    {
      var l = context.CreateLabel(this.Label.Value);
      context.SetLabel(l);
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
      sb.Append(this.Label.Value + ":");
    }
  }
}
