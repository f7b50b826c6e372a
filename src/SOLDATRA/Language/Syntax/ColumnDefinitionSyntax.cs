/*
 * Parses one column definition: an identifier name, a data type, then modifiers up to a comma,
 * closing bracket or end of file. The terminator is not consumed and is left for the caller, such
 * as the comma loop in ALTER TABLE. Modifiers may repeat and the last one wins, so NULL NOT NULL
 * ends non-nullable.
 */
using Common;

using SOLDATRA.Language.Schemas;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
	internal class ColumnDefinitionSyntax
	{
		public static IColumnDefinition Parse(ISQLParserContext reader)
		{
			// Stage 0 expects a new modifier, stage 1 follows NOT and needs NULL, and stage 5
			// follows PRIMARY and needs KEY.
			int tstage = 0;
			Token tname = reader.ReadExpect<Identifier>();
			var datatype = DataTypeSyntax.Parse(reader);
			ColumnDefinition cd = new ColumnDefinition(tname.Value, datatype);
			for (; ; )
			{
				var token = reader.Current;
				if (token is Comma || token is BracketClose || token is EndOfFile) break;
				// IDENTITY is checked before the stage switch and is accepted in any stage, so NOT
				// IDENTITY NULL still parses as NOT NULL plus identity.
				if (token is IDENTITY)
				{
					cd.IsIdentity = true;
					reader.Read();
					continue;
				}
				switch (tstage)
				{
					case 0:
						if (token is NOT)
						{
							reader.Read();
							cd.IsNullable = false;
							tstage = 1;
						}
						else if (token is NULL)
						{
							reader.Read();
							cd.IsNullable = true;
							tstage = 0;
						}
						else if (token is PRIMARY)
						{
							reader.Read();
							tstage = 5;
						}
                        else
                        {
                            throw new Exceptions.ParserSyntaxErrorException(token.Location, "E2422-18: unexpected token " + token.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
						}
						break;
					case 1:
						if (token is NULL)
						{
							reader.Read();
							tstage = 0;
						}
						else
						{
							throw new Exceptions.ParserSyntaxErrorException(token.Location, "E2422-19: expected NULL token.");
						}
						break;
					case 5:
						if (token is KEY)
						{
							cd.IsInlinePrimaryKey = true;
							reader.Read();
							tstage = 0;
						}
						else
						{
							throw new Exceptions.ParserSyntaxErrorException(token.Location, "E2422-20: expected 'KEY' token.");
						}
						break;
					default:
						throw new Exceptions.ParserSyntaxErrorException(token.Location, "E2422-21: unexpected token " + token.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
				}
			}
			return cd;
		}
	}
}
