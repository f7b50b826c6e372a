/*
 * Dot-joined token sequence, marked as both an internet string and an XML simple name.
 */
using System.Collections.Generic;

namespace Common.Tokens
{

    public sealed class DottedString : SeparatedString, InternetString, XmlSimpleName
    {
        public DottedString( IEnumerable<Token> tokens )
            : base( tokens )
        {
        }
    }
}
