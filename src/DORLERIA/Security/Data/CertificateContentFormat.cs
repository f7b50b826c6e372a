/*
 * The encodings a certificate's content may take; Unspecified is zero and so the default.
 */
namespace DORLERIA.Security.Data
{
    public enum CertificateContentFormat
    {
        Unspecified,
        X509,
        PKCS7,
    }
}
