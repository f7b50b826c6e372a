/*
 * Holds one or more variable assignments and forwards validation, variable allocation and emission
 * to each of them in list order. Rewriting produces SET followed by the assignments separated by
 * commas.
 */
using System.Collections.Generic;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Statements.Variables
{
  internal class SetStatement : Statement
  {
    public List<VariableAssignment> Assignments;

    public SetStatement()
    {
      this.Assignments = new List<VariableAssignment>();
    }

    public override void Validate(ISQLResolutionContext nc)
    {
      foreach (var assign in this.Assignments)
      {
        nc.Validate(assign);
      }
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
      sb.Append("SET");
      // The separator starts as a single space and becomes ", " after the first item, so two
      // assignments print as SET x, y, where x and y are their own rewrites.
      string g = " ";
      foreach (VariableAssignment variableAssignment in Assignments)
      {
        sb.Append(g);
        variableAssignment.GetReparseableString(sb);
        g = ", ";
      }
    }

    public override void Emit(StatementContext context)
    {
      foreach (VariableAssignment va in this.Assignments)
      {
        context.Emit(va);
      }
    }


    public override void AllocateVariables(StatementContext context)
    {
      foreach (var va in this.Assignments) { va.AllocateVariables(context); }
    }

    public void AddAssignment(VariableAssignment assignment)
    {
      this.Assignments.Add(assignment);
    }
  }
}
