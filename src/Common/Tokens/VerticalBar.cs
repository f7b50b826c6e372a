/*
 * Atomic token for a vertical bar, matched at normal priority.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\|", Priority.Normal )]
    public sealed class VerticalBar : Atomic
    {
        public VerticalBar()
        {
        }
    }
}
