/*
 * Abstract base for X.509 certificate methods, with only a protected constructor.
 */
namespace Security.Methods
{
    public abstract class X509CertificateMethod : CertificateMethod
    {
        protected X509CertificateMethod() : base()
        {
        }
    }
}
