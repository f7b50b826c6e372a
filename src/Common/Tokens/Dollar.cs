/*
 * Atomic token for a dollar sign, matched at normal priority.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\$", Priority.Normal )]
    public sealed class Dollar : Atomic
    {
        public Dollar()
        {
        }
    }
}
