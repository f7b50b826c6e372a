/*
 * Collects declared variables and registers them with the resolution context during validation. It
 * emits no operations, so a declaration has no runtime step of its own.
 */
using System.Collections.Generic;
using System.Linq;
using SOLDATRA.Extensions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.Abstract;
using Common;

namespace SOLDATRA.Language.Statements.Variables
{

  internal class DeclareStatement : Statement
  {
    private List<IVariable> Variables = new List<IVariable>();
    private bool _validated = false;

    public override void Validate(ISQLResolutionContext nc)
    {
      // The flag makes registration happen once, so a second Validate call does not add the same
      // variables again. The context must implement ISQLContainer, or the cast throws.
      if (!_validated)
      {
        foreach (IVariable variable in this.Variables)
        {
          ((ISQLContainer)nc).AddObject(variable);
        }
        _validated = true;
      }
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
      sb.Write("DECLARE ");
      sb.Write(Variables.Select(v => v.Name + " " + v.DataType.TypeName).ToSeparatorList());
    }

    public override void Emit(StatementContext context)
    {
    }

    public void AddVariable(IVariable variable)
    {
      this.Variables.Add(variable);
    }
  }
}
