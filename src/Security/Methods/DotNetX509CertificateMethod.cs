/*
 * X.509 certificate method with a public constructor and no members of its own.
 */
namespace Security.Methods
{
    public class DotNetX509CertificateMethod : X509CertificateMethod
    {
        public DotNetX509CertificateMethod() : base()
        {
        }
    }
}
