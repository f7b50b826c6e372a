/*
 * Atomic token for an asterisk, also marked as a wildcard.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\*", Priority.Normal )]
    public sealed class Asterisk : Atomic, Wildcard
    {
        public Asterisk()
        {
        }
    }
}
