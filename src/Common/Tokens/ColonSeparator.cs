/*
 * Colon separators whose CombineTokens builds a UrlString from the tokens. Only the plain colon
 * carries a regular expression attribute. The "://" variant has no attribute and only supplies
 * default text.
 */
using System.Collections.Generic;

namespace Common.Tokens
{
    using Tokenization.Attributes;

    public abstract class ColonSeparator : Separator, Interpunction
    {
        public override Composite CombineTokens( IEnumerable<Token> tokens ) => new UrlString( tokens );
    }

    [RegularExpression( @"\:", Priority.Normal )]
    public sealed class SimpleColonSeparator : ColonSeparator, Interpunction
    {
        protected override void SetDefaultText()
        {
            _text = @":";
        }
    }

    public sealed class UrlSeparator : ColonSeparator
    {
        protected override void SetDefaultText()
        {
            _text = @"://";
        }
    }
}
