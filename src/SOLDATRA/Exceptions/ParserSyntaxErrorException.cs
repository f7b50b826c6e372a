/*
 * Syntax error types that share E_SYNTAX_ERROR and keep the source location. The base adds the
 * location to the front of the message when there is one, the expected-token constructors take
 * location and current token from the reader, and the unexpected-token error puts the token's
 * value in its message.
 */
using System;
using SOLDATRA.Language;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Tokens;

namespace SOLDATRA.Exceptions
{
    /// <summary>
    /// A syntax error, with the place in the SQL text where it was found.
    /// </summary>
    internal class ParserSyntaxErrorException : ParserStatusException
    {
        /// <summary>
        /// With sloc null the message is used as is; otherwise the text is the location, a colon
        /// and a space, then the message.
        /// </summary>
        public ParserSyntaxErrorException(SOLDATRA.Parser.SourceLocation sloc, string message)
            : base(DB_STATUS.E_SYNTAX_ERROR, (sloc != null ? sloc + ": " : "") + message)
        {
            this.Location = sloc;
        }
    }

    internal partial class ParserExpectedTokenErrorException : ParserSyntaxErrorException
    {

        public ParserExpectedTokenErrorException(ISQLParserContext reader, Token expected)
            : this(reader.Location, expected, reader.Current)
        {
        }

        public ParserExpectedTokenErrorException(ISQLParserContext reader, Type tokentype)
            : this(reader.Location, tokentype, reader.Current)
        {
        }
    }

    internal class ParserUnexpectedTokenErrorException : ParserSyntaxErrorException
    {
        public ParserUnexpectedTokenErrorException(SOLDATRA.Parser.SourceLocation sloc, Token unexpected)
            : base(sloc, "E2150-01: SQL: unexpected token " + GetTokenValue(unexpected) + ".")
        {
        }

        /// <summary>
        /// Reports the reader's current token at the reader's current location.
        /// </summary>
        public ParserUnexpectedTokenErrorException(ISQLParserContext reader)
           : this(reader.Location, reader.Current)
        {
        }

        /// <summary>
        /// Returns the token's raw Value, so the message shows it without quotes.
        /// </summary>
        private static string GetTokenValue(Token token)
        {
            return token.Value;
        }
    }
}
