/*
 * Dash separator token whose CombineTokens joins the surrounding tokens into a DashedString.
 */
using System.Collections.Generic;

namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\-", Priority.Normal )]
    public sealed class DashSeparator : Separator
    {
        public override Composite CombineTokens( IEnumerable<Token> tokens ) => new DashedString( tokens );
    }
}
