/*
 * Atomic question mark token, counted as interpunction and as a wildcard.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\?", Priority.Normal )]
    public sealed class QuestionMark : Atomic, Interpunction, Wildcard
    {
        public QuestionMark()
        {
        }
    }
}
