/*
 * Atomic token for an equals sign, matched at normal priority.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\=", Priority.Normal )]
    public sealed class EqualSign : Atomic
    {
        public EqualSign()
        {
        }
    }
}
