/*
 * Parses UPDATE name SET assignments, followed by optional query clauses, into an update
 * statement. The statement stays pushed on the parser stack while the assignment list and clauses
 * are read.
 */
using SOLDATRA.Language.DML;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Tokens;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.ParserStates;

namespace SOLDATRA.Language.Syntax
{
  internal class UpdateSyntax : QuerySyntax, ISQLSyntax
  {

    object ISQLSyntax.Parse(ISQLParserContext reader)
    {
      return UpdateSyntax.Parse(reader);
    }

    public static object Parse(ISQLParserContext reader)
    {
      reader.Read(typeof(UPDATE));
      var us = new UpdateStatement(reader.ParseQualifiedName());

      reader.ReadExpect<SET>();
      try
      {
        reader.Push(new StatementElement(), us);
        // Update mode turns name = expr items into column bindings and rejects *.
        us.Values = ParseQueryResultList(reader, false, true);
        ParseQueryClauses(reader, us);
      }
      finally
      {
        reader.Pop();
      }
      return us;
    }
  }
}
