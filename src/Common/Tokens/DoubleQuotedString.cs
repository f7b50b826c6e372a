/*
 * Quoted string that QuotedString.Create builds when the first token is a DoubleQuote.
 */
using System.Collections.Generic;

namespace Common.Tokens
{

    public sealed class DoubleQuotedString : QuotedString
    {
        public DoubleQuotedString( IEnumerable<Token> tokens )
             : base( tokens )
        {
        }
    }
}
