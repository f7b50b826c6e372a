/*
 * Atomic token for an ampersand, matched at normal priority.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\&", Priority.Normal )]
    public sealed class Ampersand : Atomic
    {
        public Ampersand()
        {
        }
    }
}
