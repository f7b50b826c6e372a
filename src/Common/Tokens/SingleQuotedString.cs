/*
 * Quoted string that QuotedString.Create builds when the first token is a SingleQuote.
 */
using System.Collections.Generic;

namespace Common.Tokens
{

    public sealed class SingleQuotedString : QuotedString
    {
        public SingleQuotedString( IEnumerable<Token> tokens )
            : base( tokens )
        {
        }
    }
}
