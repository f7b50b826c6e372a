/*
 * Abstract base for RSA asymmetric methods, with only a protected constructor.
 */
namespace Security.Methods.Asymmetric
{
    public abstract class RSAMethod : AsymmetricMethod
    {
        protected RSAMethod() : base()
        {
        }
    }
}
