/*
 * Atomic token for the # sign, with "#" as its default text.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\#", Priority.Normal )]
    public sealed class Sharp : Atomic
    {
        protected override void SetDefaultText()
        {
            _text = "#";
        }
    }
}
