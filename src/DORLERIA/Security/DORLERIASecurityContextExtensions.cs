/*
 * Extensions that turn a security context into encoded forms: its certificate's raw DER bytes, its
 * whole certificate collection as a PKCS#7 blob, and a group signer reference made of its user
 * name and, when allowed, its key identifier.
 */
using DORLERIA.Manifest;
using DORLERIA.Publications.Data;
using DORLERIA.Security.Data;
using Common;
using Security.Context;
using Security.P4536;
using Security.P4536.Data;
using System.Security.Cryptography.X509Certificates;


namespace DORLERIA.Security
{
    public static class DORLERIASecurityContextExtensions
    {
        public static byte[] GetEncodedCertificate(this ISecurityContext security)
        {
            return security.GetX509Certificate2(false).RawData;
        }

        public static byte[] GetEncodedPkcs7(this ISecurityContext security)
        {
            // export the security-context's entire certificate chain...
            var collection = security.GetX509CertificateCollection();
            // Exports every certificate in the collection as one PKCS#7 blob, not just the end
            // certificate.
            return collection.Export(X509ContentType.Pkcs7);
        }


        public static GroupSignerReference GetGroupSignerReference(this ISecurityContext security)
        {
            var result = new GroupSignerReference();
            result.UserName = security.UserName;
            // ECICSecurityCredential always reports IsTrustedName as false, so references built
            // from those credentials carry a null KeyIdentifier.
            result.KeyIdentifier = security.IsTrustedName ? security.KeyIdentifier : null; // include key-identifier only when trusted-name (eg, not device falling back to adhoc certificate).
            return result;
        }
    }
}
