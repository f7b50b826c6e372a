/*
 * Holds an ordered block of statements and forwards validation, variable allocation and emission
 * to each child in insertion order. It rewrites the block as BEGIN, then one indented line per
 * child, then END.
 */
using System;
using System.Collections.Generic;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.ParserStates;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Statements
{
  internal class StatementList : FlowStatement, ISQLContainer, ISQLResolutionElement
  {
    private List<SOLDATRA.Language.Statements.Abstract.Statement> _statements = new List<SOLDATRA.Language.Statements.Abstract.Statement>();

    public void AddObject(object argument)
    {
      // Only Statement instances are accepted as children. Anything else the parser hands in
      // raises an argument error rather than being dropped silently.
      if (argument is SOLDATRA.Language.Statements.Abstract.Statement t)
      {
        this._statements.Add(t);
      }
      else throw new ArgumentException("E4414-20: statement object expected.");
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
      sb.AppendLine();
      sb.Append("BEGIN");
      sb.Indent();
      foreach (Statement statement in this._statements)
      {
        sb.AppendLine();
        statement.GetReparseableString(sb);
      }
      sb.Unindent();
      sb.AppendLine();
      sb.Append("END");
    }

    public override void Validate(ISQLResolutionContext nc)
    {
      foreach (Statement statement in this._statements)
        nc.Validate(statement);
    }

    public override void AllocateVariables(StatementContext context)
    {
      foreach (Statement statement in this._statements)
      {
        statement.AllocateVariables(context);
      }
    }

    public override void Emit(StatementContext context)
    {
      foreach (Statement statement in this._statements)
      {
        // Each child goes through context.Emit rather than its own Emit, so the context processes
        // every child in turn.
        context.Emit(statement);
      }
    }
  }
}
