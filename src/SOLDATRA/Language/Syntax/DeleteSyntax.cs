/*
 * Parses DELETE with an optional FROM and a table name, then the remaining query clauses while a
 * StatementElement state holds the statement.
 */
using SOLDATRA.Language.DML;
using SOLDATRA.Language.ParserStates;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
  class DeleteSyntax : QuerySyntax, ISQLSyntax
  {
    public object Parse( ISQLParserContext reader )
    {
      reader.Read( typeof( FROM ) );
      var statement = new DeleteStatement( tablename: reader.ParseQualifiedName() );
      try
      {
        reader.Push( new StatementElement(), statement );
        ParseQueryClauses( reader, statement );
      }
      finally
      {
        // Popping in finally keeps the parser state stack balanced even when clause parsing
        // throws.
        reader.Pop();
      }
      return statement;
    }
  }
}
