/*
 * Compiles BREAK into an unconditional jump to the exit label of an enclosing breakable statement,
 * and writes it back as the bare keyword.
 */
using System;
using System.Linq;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Exceptions;
using SOLDATRA.Extensions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Flow;

namespace SOLDATRA.Language.Statements.Flow
{
  internal class BreakStatement : FlowStatement
  {
    public override void GetReparseableString(IRewriteContext sb)
    {
      sb.Append("BREAK");
    }

    public override void Emit(StatementContext context)
    {
      // The first IBreakableStatement in Ancestors order supplies the exit.
      var loop = context.Ancestors.OfType<IBreakableStatement>().FirstOrDefault();
      // With no breakable ancestor there is no exit to target, so emission throws instead of
      // producing a jump.
      if (loop != null)
      {
        context.Emit(new Jump(loop.Exit));
      }
      else throw new InvalidOperationException("E4196-08: break statement not allowed outside loop.");
    }
  }
}
