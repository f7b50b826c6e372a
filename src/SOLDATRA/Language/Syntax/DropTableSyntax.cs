/*
 * Builds a DropTableStatement from a single qualified table name.
 */
using SOLDATRA.Language.Expressions;
using SOLDATRA.Language.Statements.Schemas;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
  class DropTableSyntax : ISQLSyntax
  {
    public object Parse( ISQLParserContext reader )
    {
      var qualifiedName = reader.ParseQualifiedName();
      var statement = new DropTableStatement( name: qualifiedName );
      return statement;
    }
  }
}
