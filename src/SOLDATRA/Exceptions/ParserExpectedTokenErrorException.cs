using System;
using SOLDATRA.Parser;
using SOLDATRA.Tokens;

namespace SOLDATRA.Exceptions
{
    internal partial class ParserExpectedTokenErrorException
    {
        /// <summary>
        /// Names the expected token by its text and the token found instead.
        /// </summary>
        public ParserExpectedTokenErrorException(SourceLocation sloc, Token expected, Token found)
            : base(sloc, "E2150-02: SQL: expected " + expected?.Value + " but found " + found?.Value + ".")
        {
        }

        /// <summary>
        /// Names the expected token by its type and the token found instead.
        /// </summary>
        public ParserExpectedTokenErrorException(SourceLocation sloc, Type tokentype, Token found)
            : base(sloc, "E2150-03: SQL: expected " + tokentype?.Name + " but found " + found?.Value + ".")
        {
        }
    }
}
