/*
 * Abstract base for ECI certificate methods, with only a protected constructor.
 */
namespace Security.Methods
{
    public abstract class ECICertificateMethod : CertificateMethod
    {
        protected ECICertificateMethod() : base()
        {
        }
    }
}
