/*
 * Marks an uncompressed elliptic curve public key method; it adds nothing to EllipticCurveMethod.
 */
namespace Security.Methods.Asymmetric
{
    public class UncompressedECPublicKey : EllipticCurveMethod
    {
        public UncompressedECPublicKey()
        {
        }
    }
}
