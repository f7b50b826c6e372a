/*
 * Whitespace token with empty default text, so its Value is never null.
 */
namespace Common.Tokens
{
    public sealed class EmptyToken : Whitespace
    {
        public override string ToString() => base.ToString();

        protected override void SetDefaultText() => _text = "";
    }
}
