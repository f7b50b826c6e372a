/*
 * Fills CertificateParameters from either a security context or a bare X.509 certificate. The
 * context overload takes the key identifier, user name and trust flag from the context. The
 * certificate overload derives them from the certificate: a DORLERIA key identifier in base32, a
 * parsed base user name, and trust meaning not self-signed. Both set the content key with ToSHA256
 * over the raw certificate bytes.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Converters;
using DORLERIA.Security;
using DRATAVEL.Data;
using Common;
using Security.Context;

namespace DRATAVEL.Converters
{
    public static class CertificateConverter
    {
        /// <summary>
        /// Get the certificate parameters for the credential.
        /// </summary>
        public static CertificateParameters GetCertificateParameters(this ISecurityContext security)
        {
            // Starts from a new default CertificateParameters and relies on the context overload,
            // so a missing certificate throws.
            return security.PopulateCertificateParameters(new CertificateParameters());
        }

        // CUBE4993
        public static T PopulateCertificateParameters<T>(this ISecurityContext security, T result)
            where T : CertificateParameters, new()
        {
            // The null-conditional makes a null context yield no certificate, which leads to the
            // NotSupportedException below.
            X509Certificate2 certificate = security?.GetX509Certificate2(false);

            if (certificate != null)
            {
                result.CertificateType = "X.509";
                result.KeyIdentifier = security.KeyIdentifier;
                // The same ToSHA256 over RawData is used by both overloads, so one certificate
                // gets the same content key through either path.
                result.CertificateContentKey = certificate.RawData.ToSHA256();
                result.CertificateContent = certificate.RawData;
                result.UserName = security.CommonName;

                result.PublicKeyInfo = certificate.GetPublicKey();
                result.AlgorithmOID = certificate.GetKeyAlgorithm();
                result.IsTrustedName = security.IsTrustedName;

                try
                {
                }
                catch (NotSupportedException)
                {
                }
            }
            else
            {
                throw new NotSupportedException("E4365-20: CUBE certificate [" + security + "] was not supported.");
            }

            return result;
        }

        public static T PopulateCertificateParameters<T>(this X509Certificate2 x509, T result)
            where T : CertificateParameters, new()
        {
            result.CertificateType = "X.509";

            result.KeyIdentifier = DORLERIA.Security.X509KeyExtensions.GetDORLERIAKeyIdentifier(x509).ToBase32();

            result.CertificateContentKey = x509.RawData.ToSHA256();
            result.CertificateContent = x509.RawData;
            result.UserName = DORLERIA.Validation.UserNameValidator.ParseUserName(x509.ExtractUserName()).BaseName;

            result.PublicKeyInfo = x509.GetPublicKey();
            result.AlgorithmOID = x509.GetKeyAlgorithm();
            // Any self-signed certificate is marked as not trusted; other certificates count as
            // trusted, without further checks here.
            result.IsTrustedName = !x509.IsSelfSigned();

            return result;
        }

        // CUBE4460
        public static SignerReference GetSignerReference(this AttachmentSignature signature)
        {
            SignerReference result = new SignerReference();

            // A qualified name is copied with its key identifier; otherwise Parse builds the whole
            // reference, replacing the empty one.
            if (NameValidation.IsQualifiedName(signature.UserName))
            {
                result.UserName = signature.UserName;
                result.KeyIdentifier = signature.KeyIdentifier;
            }
            else
            {
                result = QualifiedUserNameConverter.Parse(signature.UserName);
            }

            return result;
        }
    }
}
