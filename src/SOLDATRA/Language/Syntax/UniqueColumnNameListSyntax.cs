/*
 * Reads comma-separated identifiers, each optionally followed by DESC, into a column name list. It
 * stops before the closing bracket without consuming it.
 */
using SOLDATRA.Language.Queries;
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Tokens;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Syntax
{
  internal class UniqueColumnNameListSyntax
  {
    public ColumnNameList Parse(ISQLParserContext reader)
    {
      ColumnNameList names = new ColumnNameList();
      while (true)
      {
        ColumnName name;
        if (reader.Match(typeof(Identifier)))
        {
          names.Add(name = new ColumnName(reader.Current.Value));
        }
        else throw new ParserUnexpectedTokenErrorException(reader);

        reader.Read();
        if (reader.Current is DESC)
        {
          name.Order = SortOrder.Descending;
          reader.Read();
        }
        // At least one name is required, and after each name only a closing bracket or a comma may
        // follow. For example, (a, b DESC) marks only b as descending.
        if (reader.Match(typeof(BracketClose)))
        {
          break;
        }
        else if (!reader.Read(typeof(Comma)))
        {
          throw new ParserExpectedTokenErrorException(reader, new BracketClose());
        }
      }
      return names;
    }
  }
}
