/*
 * Atomic comma token, counted as interpunction, whose text defaults to a comma when none was
 * assigned.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\,", Priority.Normal )]
    public sealed class CommaSeparator : Atomic, Interpunction
    {
        protected override void SetDefaultText()
        {
            _text = @",";
        }
    }
}
