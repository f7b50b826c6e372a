/*
 * Identifier composite that must start with an at-sign token.
 */
namespace Common.Tokens
{
    public sealed class VariableIdentifierToken : IdentifierWithSuffix
    {
        public VariableIdentifierToken( AtSign start )
            : base( start )
        {
        }
    }
}
