/*
 * Separator-joined token sequence that the path separators build.
 */
using System.Collections.Generic;

namespace Common.Tokens
{
    public sealed class PathString : SeparatedString
    {
        public PathString( IEnumerable<Token> tokens )
            : base( tokens )
        {
        }
    }
}
