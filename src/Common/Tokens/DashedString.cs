/*
 * Dash-joined token sequence usable as an XML simple name. Both constructors pass the tokens to
 * SeparatedString.
 */
using System.Collections.Generic;

namespace Common.Tokens
{
    public sealed class DashedString : SeparatedString, XmlSimpleName
    {
        public DashedString( IEnumerable<Token> tokens )
            : base( tokens )
        {
        }

        public DashedString( params Token[] tokens )
            : base( tokens )
        {
        }
    }
}
