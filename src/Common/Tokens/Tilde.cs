/*
 * Atomic token for a tilde, matched at normal priority.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\~", Priority.Normal )]
    public sealed class Tilde : Atomic
    {
        public Tilde()
        {
        }
    }
}
