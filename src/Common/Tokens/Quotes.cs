/*
 * Quote tokens know their escape form and which quote closes them. IsClosingQuote compares exact
 * runtime types, so a SimpleSingleQuote is closed only by another SimpleSingleQuote, never by a
 * DoubleQuote. GetEscapeQuote returns the matching doubled-quote escape.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    public abstract class Quote : Atomic
    {
        public abstract EscapeSequence GetEscapeQuote();

        public virtual bool IsClosingQuote( Quote quote ) => quote.GetType() == GetType();
    }

    public abstract class SingleQuote : Quote
    {
        public override EscapeSequence GetEscapeQuote() => new SingleQuoteEscape();
    }

    [RegularExpression( @"'", Priority.Normal )]
    public sealed class SimpleSingleQuote : SingleQuote
    {
        protected override void SetDefaultText()
        {
            _text = @"'";
        }
    }

    [RegularExpression( @"""", Priority.Normal )]
    public sealed class DoubleQuote : Quote
    {
        protected override void SetDefaultText()
        {
            _text = @"""";
        }

        public override EscapeSequence GetEscapeQuote() => new DoubleQuoteEscape();
    }
}
