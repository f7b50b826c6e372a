/*
 * Parses a REFERENCES clause into a reference key: the target table's qualified name, then a
 * bracketed column list whose names are added to the key one by one.
 */
using SOLDATRA.Language.Constraints;
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
  internal class ReferenceKeySyntax
  {
    public ReferenceKey Parse(ISQLParserContext reader)
    {

      reader.Read(typeof(REFERENCES));
      ReferenceKey t = new ReferenceKey();
      t.TableName = reader.ParseQualifiedName();
      if (!reader.Read<BracketOpen>())
      {
        throw new ParserUnexpectedTokenErrorException(reader);
      }

      // The list parser stops at the closing bracket without consuming it, which is why the
      // bracket is read next.
      foreach (var n in new UniqueColumnNameListSyntax().Parse(reader)) t.AddObject(n);

      if (!reader.Read<BracketClose>())
      {
        throw new ParserExpectedTokenErrorException(reader, new BracketClose());
      }

      return t;
    }
  }
}
