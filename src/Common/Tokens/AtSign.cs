/*
 * Atomic token for an at sign, matched at normal priority.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\@", Priority.Normal )]
    public sealed class AtSign : Atomic
    {
        public AtSign()
        {
        }
    }
}
