/*
 * A security context built from an ECIC certificate and the key store that holds its key. Identity
 * values are derived from the certificate. The principal and the certificate identifier are each
 * computed once, on first access, through Lazy fields.
 */
using DORLERIA.Diagnostics;
using Common;
using Security;
using Security.Context;
using Security.Interfaces.Certificates;
using System;


namespace DORLERIA.Security
{
    public class ECICSecurityCredential : ISecurityContext
    {
        private readonly Lazy<ISecurityPrincipal> _principal;

        private readonly IECICertificate _certificate;
        private readonly Lazy<string> _certid;

        private readonly IKeyStore _keystore;


        /// <summary>
        /// Combines UPN and key ID; for example, UPN "dev1" and key ID "k7" give "dev1/k7".
        /// </summary>
        public string UserName => (_certificate.UPN + "/" + KeyIdentifier);
        public string DeviceProtectionMethod => null;


        public string KeyIdentifier => _certificate.KeyID;
        public string CertificateIdentifier => _certid.Value;

        public object Certificate => _certificate;
        public string CommonName => _certificate.UPN;

        /// <summary>
        /// Fixed values: every instance reports a private key, non-exportable, self-signed, and not
        /// a trusted name. GetGroupSignerReference relies on the last of these.
        /// </summary>
        public bool HasPrivateKey => true;
        public bool IsExportable => false;
        public bool IsSelfSigned => true;

        public bool IsTrustedName => false;


        public ISecurityPrincipal Principal => _principal.Value;


        internal ECICSecurityCredential(IKeyStore keystore, IECICertificate certificate)
        {
            _keystore = keystore;
            _certificate = certificate;

            _principal = new Lazy<ISecurityPrincipal>(ValidatePrincipal);
            _certid = new Lazy<string>(ValidateCertificateIdentifier);
        }


        private ISecurityPrincipal ValidatePrincipal()
        {
            return PrincipalFactory.CreateCertificatePrincipal(_keystore, _certificate);
        }

        private string ValidateCertificateIdentifier()
        {
            // Hashes the certificate's bytes with SHA-256 and hex-encodes them, so equal
            // certificate bytes always give the same identifier.
            return _certificate.GetBytes().ToSHA256().ToHex();
        }

        public object GetCertificate(string format)
        {
            throw new NotImplementedException();
        }

        public void SetAttribute(string key, object value)
        {
            throw new NotImplementedException();
        }

        public object GetAttribute(string key)
        {
            throw new NotImplementedException();
        }
    }
}
