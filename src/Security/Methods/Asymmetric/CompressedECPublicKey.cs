/*
 * Marks a compressed elliptic curve public key method; it adds nothing to EllipticCurveMethod.
 */
namespace Security.Methods.Asymmetric
{
    public class CompressedECPublicKey : EllipticCurveMethod
    {
        public CompressedECPublicKey()
        {
        }
    }
}
