/*
 * Parses CREATE TABLE: an optional object number and a qualified name, then a bracketed body of
 * column definitions and CONSTRAINT clauses, each added to the Table in the order written.
 */
using Common;
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Schemas;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
  class CreateTableSyntax : ISQLSyntax
  {
    public object Parse( ISQLParserContext reader )
    {
      var id = reader.ParseSchemaObjectNumber();
      var qualifiedName = reader.ParseQualifiedName();
      var table = new Table( qualifiedName, id );
      if ( !reader.Read( typeof( BracketOpen ) ) )
      {
        throw new ParserSyntaxErrorException( reader.Location, $"E4215-11: expected '('." );
      }
      // Each pass looks only at the current token; commas are consumed as separators, and the loop
      // ends only at the close bracket, which is consumed before returning, so "()" yields a table
      // with no columns.
      while ( true )
      {
        var token = reader.Current;
        if ( token is BracketClose )
        {
          reader.Read();
          break;
        }
        else if ( token is Identifier )
        {
          table.AddObject( ColumnDefinitionSyntax.Parse( reader ) );
        }
        else if ( token is CONSTRAINT)
        {
          // CONSTRAINT is consumed before the hand-off because ConstraintSyntax starts at the
          // constraint name.
          reader.Read();
          table.AddConstraint( new ConstraintSyntax().Parse( reader ) );
        }
        else if ( token is Comma )
        {
          reader.Read();
        }
        else
        {
          throw new ParserSyntaxErrorException( reader.Location, $"E2422-18: SQL unexpected token {token.Value.Quote()} in CREATE TABLE." );
        }
      }
      return table;
    }
  }
}
