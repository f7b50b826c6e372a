/*
 * Sealed public key method that adds nothing beyond the IAsymmetricPublicKey marker.
 */
namespace Security.Methods.Asymmetric
{
    public sealed class GenericPublicKey : AsymmetricMethod, IAsymmetricPublicKey
    {
        public GenericPublicKey() : base()
        {
        }
    }
}
