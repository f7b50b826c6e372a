/*
 * Reads one identifier and builds a VmProcedure from the engine and that identifier's text. Any
 * other token raises a general exception.
 */
using System;
using SOLDATRA.Tokens;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Language.Procedures;

namespace SOLDATRA.Language.Syntax
{
  internal class Vmsd0ProcedureSyntax : SOLDATRA.Language.Syntax.ISQLSyntax
  {
    public object Parse(ISQLParserContext reader)
    {
      if (!reader.Match(typeof(Identifier)))
      {
        throw new Exception("E2125-10: expected identifier.");
      }
      object result = new VmProcedure(reader.Engine, reader.Read().Value);
      return result;
    }
  }
}
