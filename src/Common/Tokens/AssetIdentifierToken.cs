/*
 * Identifier composite that must start with a dollar-sign token and can be extended.
 */
namespace Common.Tokens
{
    public sealed class AssetIdentifierToken : IdentifierWithSuffix
    {
        public AssetIdentifierToken( Dollar start )
            : base( start )
        {
        }
    }
}
