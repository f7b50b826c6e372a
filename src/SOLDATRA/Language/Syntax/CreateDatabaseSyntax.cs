/*
 * Parses the database name of CREATE DATABASE and builds the statement from that name plus the
 * files directory read from the parser's "FilesDirectory" environment variable.
 */
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Statements;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
  class CreateDatabaseSyntax : ISQLSyntax
  {
    public object Parse( ISQLParserContext pc )
    {
      if ( !pc.Match( typeof( Identifier ) ) )
      {
        throw new ParserUnexpectedTokenErrorException( pc );
      }
      var statement = new CreateDatabaseStatement
      {
        FilesDirectory = (string)pc.RequestEnvironmentVariable( "FilesDirectory" ),
        CatalogName = pc.Current.Value
      };
      pc.Read();
      return statement;
    }
  }
}
