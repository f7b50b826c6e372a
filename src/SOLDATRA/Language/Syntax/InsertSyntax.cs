/*
 * Parses an INSERT after its keyword: an optional INTO, a qualified target, an optional column
 * list, and then either one bracketed VALUES list or a SELECT source. The statement is pushed on
 * the parser stack while its source is parsed, and popped even on error.
 */
using SOLDATRA.Language.DML;
using SOLDATRA.Tokens;

using SOLDATRA.Language.ParserStates;

namespace SOLDATRA.Language.Syntax
{
    internal class InsertSyntax : ISQLSyntax
    {
        /// <summary>
        /// Start after INSERT token.
        /// </summary>
        public object Parse(ISQLParserContext reader)
        {
            // INTO is optional, because the result of Read is ignored.
            reader.Read<INTO>();
            var result = new InsertStatement(reader.ParseQualifiedName());

            if (reader.Read<BracketOpen>())
            {
                result.SetColumns(ColumnListSyntax.Parse(reader));
                reader.ReadExpect<BracketClose>();
            }
            else
            {
                // columns not present is allowed
            }

			try
            {
                // The pushed element carries the insert, so any code that walks the parser stack
                // during the VALUES or SELECT parse can reach it.
                reader.Push(new StatementElement(), result);

                // normal values
                if (reader.Read<VALUES>())
                {
                    reader.ReadExpect<BracketOpen>();
                    result.Values = new ValueListSyntax(false).Parse(reader);
                    reader.ReadExpect<BracketClose>();
                }
                else if (reader.Read(typeof(SELECT)))
                {
                    result.Source = SelectSyntax.Parse(reader,false,false);
                }
                else
                {
                    throw new Exceptions.ParserUnexpectedTokenErrorException(reader);
                }

            }
            finally
            {
                reader.Pop();
            }

			return result;
		}
	}
}
