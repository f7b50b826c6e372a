/*
 * Composite internet-string token whose text and location come from its element tokens.
 */
using System.Collections.Generic;

namespace Common.Tokens
{
    public sealed class EmailAddress : Composite, InternetString
    {
        public EmailAddress( IEnumerable<Token> tokens )
            : base( tokens )
        {
        }
    }
}
