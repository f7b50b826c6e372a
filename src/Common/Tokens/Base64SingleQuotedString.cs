/*
 * Quoted-string composite; QuotedString treats its first token as the opening quote.
 */
using System.Collections.Generic;

namespace Common.Tokens
{

    public sealed class Base64SingleQuotedString : QuotedString
    {
        public Base64SingleQuotedString( IEnumerable<Token> tokens )
            : base( tokens )
        {
        }
    }
}
