/*
 * Parses a table reference: a qualified name, then an optional alias with or without AS. The
 * result is a SELECT-action table alias positioned at the reader's location.
 */
using SOLDATRA.Language.Syntax;
using SOLDATRA.Tokens;
using SOLDATRA.Language.Queries;

namespace SOLDATRA.Language.Syntax
{
  internal class TableReferenceSyntax
  {
    public static SOLDATRA.LogicalSchema.ITableAlias ParseTableAlias(ISQLParserContext reader)
    {
      LogicalSchema.IQualifiedName t;
      bool isalias = false;
      t = QualifiedNameSyntax.ParseQualifiedName(reader);
      var tableref = new TableAlias(t, SOLDATRA.LogicalSchema.TableAction.SELECT).WithPosition(reader);
      if (reader.Match(typeof(AS)))
      {
        isalias = true;
        reader.Read();
      }
      // Without AS, any following identifier is taken as the alias. After AS an identifier is
      // required.
      if (reader.Match(typeof(Identifier)))
      {
        tableref.Name = reader.Current.Value;
        reader.Read();
      }
      else if (isalias)
      {
        throw new SOLDATRA.Exceptions.ParserSyntaxErrorException(reader.Location, "E4196-14: expected table alias after 'AS'.");
      }
      return tableref;
    }
  }
}
