using System.Collections.Generic;

namespace Common.Tokens
{
    using Parser;
    using Tokenization;
    using Tokenization.Patterns;

    /// <summary>
    /// Returned by QuotedString.Create when the first token is a DoubleQuote.
    /// </summary>
    public sealed class DoubleQuotedString : QuotedString
    {
        public DoubleQuotedString( IEnumerable<Token> tokens )
             : base( tokens )
        {
        }
    }
}
