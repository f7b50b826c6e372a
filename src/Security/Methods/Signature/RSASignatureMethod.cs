/*
 * Abstract base for RSA signature methods, with only a protected constructor.
 */
namespace Security.Methods.Signature
{
    public abstract class RSASignatureMethod : SignatureMethod
    {
        protected RSASignatureMethod() : base()
        {
        }
    }
}
