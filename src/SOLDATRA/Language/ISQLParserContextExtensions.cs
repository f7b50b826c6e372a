/*
 * Helpers over ISQLParserContext for syntaxes: generic token reads and matches, an optional schema
 * object number, and bracket reads that throw parser errors when the expected token is absent.
 */
using SOLDATRA.Exceptions;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language
{
	internal static class ISQLParserContextExtensions
	{
		/// <summary>
		/// Returns -1 when the current token is not a Number and consumes nothing; otherwise it
		/// parses and consumes the token, so 7 gives 7.
		/// </summary>
		public static int ParseSchemaObjectNumber(this ISQLParserContext pc)
		{
			int no = -1;
			if (pc.Match(typeof(Number)))
			{
				no = int.Parse(pc.Current.Value);
				pc.Read();
			}
			return no;
		}

		public static bool Read<T>(this ISQLParserContext pc) => pc.Read(typeof(T));
		public static bool Match<T>(this ISQLParserContext pc) => pc.Match(typeof(T));
		/// <summary>
		/// Returns the token that was current before the read, which is the expected token itself.
		/// </summary>
		public static Token ReadExpect<T>(this ISQLParserContext pc)
		{
			Token t = pc.Current;
			if (!pc.Read(typeof(T)))
				throw new ParserExpectedTokenErrorException(pc.Location,typeof(T),pc.Current);
			return t;
		}

		public static void ReadBracketOpen(this ISQLParserContext reader)
		{
			if (!reader.Read(typeof(BracketOpen)))
				throw new ParserSyntaxErrorException(reader.Location,"E4405-08: expected '('.");
		}

		public static void ReadBracketClose(this ISQLParserContext reader)
		{
			if (!reader.Read(typeof(BracketClose)))
				throw new ParserSyntaxErrorException(reader.Location,"E4405-09: expected ')'.");
		}
	}
}
