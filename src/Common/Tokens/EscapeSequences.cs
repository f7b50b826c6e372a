/*
 * Escape sequences are atomic tokens that Unescape into the token they stand for. A doubled single
 * quote yields a SimpleSingleQuote, and a doubled double quote yields a DoubleQuote. QuotedString
 * relies on this when it builds its text.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    public abstract class EscapeSequence : Atomic
    {
        public abstract Token Unescape();
    }

    [RegularExpression( @"''", Priority.Normal )]
    public sealed class SingleQuoteEscape : EscapeSequence, NonDefault
    {
        public override Token Unescape() => new SimpleSingleQuote();
    }

    [RegularExpression( @"""""", Priority.Normal )]
    public sealed class DoubleQuoteEscape : EscapeSequence, NonDefault
    {
        public override Token Unescape() => new DoubleQuote();
    }
}
