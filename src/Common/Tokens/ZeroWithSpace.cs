/*
 * Whitespace token matching the zero-width space character U+200B.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\u200B", Priority.Normal )]
    public sealed class ZeroWithSpace : Whitespace
    {
        public ZeroWithSpace()
        {
        }
    }
}
