/*
 * Composite internet-string token. Extend appends tokens and recomputes elements, location and
 * text through SetElements.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.Tokens
{
    public sealed class UrlString : Composite, InternetString
    {
        public UrlString( IEnumerable<Token> tokens )
            : base( tokens )
        {
        }

        public void Extend( params Token[] tokens ) => SetElements( Elements.Concat( tokens ) );
    }
}
