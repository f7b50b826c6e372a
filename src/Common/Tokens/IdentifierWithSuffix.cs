/*
 * Composite that starts from one token and grows as Extend appends tokens, rebuilding its text and
 * location each time.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.Tokens
{
    public abstract class IdentifierWithSuffix : Composite
    {
        public IdentifierWithSuffix( Token start )
            : base( new[] { start } )
        {
        }

        public void Extend( IEnumerable<Token> tokens ) => SetElements( Elements.Concat( tokens ) );
    }
}
