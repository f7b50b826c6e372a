/*
 * Parses EXECUTE into an ExecuteStatement: an optional variable that receives the result, followed
 * by "=", then a required procedure name identifier, then an argument list when the input neither
 * ends nor continues with a keyword.
 */
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Procedures;
using SOLDATRA.Tokens;
using static SOLDATRA.Language.ISQLParserContextExtensions;

namespace SOLDATRA.Language.Syntax
{
  class ExecuteSyntax : QuerySyntax, ISQLSyntax
  {
    public object Parse( ISQLParserContext reader )
    {
      reader.Read<EXECUTE>();
      var statement = new ExecuteStatement();
      // A leading variable means the form "EXECUTE @r = proc", so the equals sign becomes
      // mandatory.
      if ( reader.Current is VariableOrParameter )
      {
        statement.Result = reader.ParseVariableReference();
        if ( !reader.Read<Equality>() )
        {
          throw new ParserExpectedTokenErrorException( reader, new Equality() );
        }
      }

      if ( !reader.Match<Identifier>() )
      {
        throw new ParserSyntaxErrorException( reader.Location, $"E2138-06: EXECUTE statement expects a procedure name." );
      }
      statement.ProcedureName = reader.Current.Value;
      reader.Read();

      if ( !( reader.Current is EndOfFile ) )
      {
        // NULL is a keyword yet a valid argument value, so it is let through; any other keyword
        // leaves Arguments unset.
        if ( ! (reader.Current is Keyword) || reader.Current is NULL)
        {
          statement.Arguments = ParseQueryResultList( reader, supportwildcard: false, isupdate: false );
        }
      }
      return statement;
    }
  }
}
