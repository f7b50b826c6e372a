/*
 * Atomic semicolon token, counted as interpunction, whose text defaults to ";" when none was
 * assigned.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\;", Priority.Normal )]
    public sealed class Semicolon : Atomic, Interpunction
    {
        protected override void SetDefaultText()
        {
            _text = @";";
        }
    }
}
