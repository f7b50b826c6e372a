using SOLDATRA.Exceptions;
using SOLDATRA.Tokens;
using SOLDATRA.Language.Queries;

namespace SOLDATRA.Language.Syntax
{
  class ColumnListSyntax
  {
    /// <summary>
    /// Reads identifiers separated by commas until a close bracket; the close bracket is left as
    /// the current token for the caller to consume.
    /// </summary>
    public static ColumnNameList Parse(ISQLParserContext reader)
    {
      ColumnNameList columnNames = new ColumnNameList();
      while (true)
      {
        // Note the order of the objects.  A column is followed by an optional comma and another column
        // eventually followed by a close bracket.
        if (reader.Match(typeof(Identifier)))
        {
          columnNames.Add(new ColumnName(reader.Current.Value));
        }
        else
        {
          throw new ParserUnexpectedTokenErrorException(reader);
        }
        // Moves past the identifier just added so the next token can be checked for a close
        // bracket or comma.
        reader.Read();
        if (reader.Match(typeof(BracketClose)))
        {
          break;
        }
        // A comma continues the list; anything else means the list was never closed.
        if (!reader.Read(typeof(Comma)))
        {
          throw new ParserExpectedTokenErrorException(reader, new BracketClose());
        }
      }
      return columnNames;
    }
  }
}
