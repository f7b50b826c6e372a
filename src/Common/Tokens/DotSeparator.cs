/*
 * Dot separator token, counted as interpunction, whose CombineTokens joins the surrounding tokens
 * into a DottedString.
 */
using System.Collections.Generic;

namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\.", Priority.Normal )]
    public sealed class DotSeparator : Separator, Interpunction
    {
        public override Composite CombineTokens( IEnumerable<Token> tokens ) => new DottedString( tokens );
    }
}
