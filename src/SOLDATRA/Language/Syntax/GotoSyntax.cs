/*
 * Parses the label after GOTO into a GotoStatement, and fails when the next token is not an
 * identifier.
 */
using SOLDATRA.Tokens;
using SOLDATRA.Exceptions;

using SOLDATRA.Language.Statements.Flow;

namespace SOLDATRA.Language.Syntax
{
	internal class GotoSyntax : ISQLSyntax
	{
		/// <summary>
		/// Starts after GOTO token.
		/// </summary>
		public object Parse(ISQLParserContext pc)
		{
			if(!(pc.Current is Identifier identifier))
			{
				throw new ParserException("E4403-11: label expected.");
			}

			pc.Read();
			return new GotoStatement(identifier);
		}
	}
}
