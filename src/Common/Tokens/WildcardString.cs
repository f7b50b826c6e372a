/*
 * Composite whose text and location come from its tokens, given either as a sequence or as
 * arguments.
 */
using System.Collections.Generic;

namespace Common.Tokens
{
    public sealed class WildcardString : Composite
    {
        public WildcardString( IEnumerable<Token> tokens )
            : base( tokens )
        {
        }

        public WildcardString( params Token[] tokens )
            : base( tokens )
        {
        }
    }
}
