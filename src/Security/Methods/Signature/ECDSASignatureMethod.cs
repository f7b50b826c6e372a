/*
 * Internal abstract base for ECDSA signature methods, with only a protected constructor.
 */
namespace Security.Methods.Signature
{
    internal abstract class ECDSASignatureMethod : SignatureMethod
    {
        protected ECDSASignatureMethod() : base()
        {
        }
    }
}
