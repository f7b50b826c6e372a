/*
 * Atomic exclamation mark token, also counted as interpunction.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\!", Priority.Normal )]
    public sealed class ExclamationMark : Atomic, Interpunction
    {
        public ExclamationMark()
        {
        }
    }
}
