/*
 * Forward and backward slash tokens share PathSeparator, whose CombineTokens joins the surrounding
 * tokens into a PathString. Both slash kinds therefore build the same path type.
 */
using System.Collections.Generic;

namespace Common.Tokens
{
    using Tokenization.Attributes;

    public abstract class PathSeparator : Separator
    {
        public override Composite CombineTokens( IEnumerable<Token> tokens ) => new PathString( tokens );
    }

    [RegularExpression( @"[\/]", Priority.Normal )]
    public sealed class ForwardSlash : PathSeparator
    {
    }

    [RegularExpression( @"[\\]", Priority.Normal )]
    public sealed class BackwardSlash : PathSeparator
    {
    }
}
