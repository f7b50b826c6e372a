/*
 * Atomic token for a middle dot. It defines no CombineTokens and so joins nothing.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\·", Priority.Normal )]
    public sealed class MiddleDotSeparator : Atomic
    {
        public MiddleDotSeparator()
        {
        }
    }
}
