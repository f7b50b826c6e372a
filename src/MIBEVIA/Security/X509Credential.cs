/*
 * Wraps an X.509 certificate as a credential, exposing its subject, validity period and raw bytes.
 * The key identifier and the service kind are computed on first use and cached.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using MIBEVIA.Converters;
using MIBEVIA.Data.Network;
namespace MIBEVIA.Security
{
    public class X509Credential : ICredential, ICredentialX509
    {
        public X509Certificate2 Certificate { get; }
        private readonly Lazy<byte[]> _keyid;
        public byte[] KeyIdentifier => _keyid.Value;
        public string DisplayName => Certificate.Subject;
        public DateTime NotBefore => Certificate.NotBefore;
        public DateTime NotAfter => Certificate.NotAfter;
        public byte[] RawData => Certificate.RawData;
        private readonly Lazy<ServiceKind> _servicekind;
        private readonly ServiceKind _givenkind;
        public ServiceKind ServiceKind => _servicekind.Value;

        /// <summary>
        /// A service kind carried in a certificate extension takes precedence over the kind passed
        /// in, which serves only as a fallback.
        /// </summary>
        protected X509Credential(X509Certificate2 c, ServiceKind kind)
        {
            Certificate = c ?? throw new ArgumentNullException(nameof(c));
            _givenkind = kind;
            _keyid = new Lazy<byte[]>(() => SecurityConverter.GetKeyIdentifier(c));
            _servicekind = new Lazy<ServiceKind>(() => SecurityConverter.GetServiceKindExtension(c)?.ServiceKind ?? _givenkind);
        }

        public override string ToString() => $"{GetType().Name}({DisplayName})";

        public static ICredential OpenCertificate(X509Certificate2 c, ServiceKind kind = ServiceKind.unspecified)
        {
            return new X509Credential(c, kind);
        }
        public static ICredential LoadCertificate(byte[] encoded, ServiceKind kind = ServiceKind.unspecified)
        {
            return OpenCertificate(new X509Certificate2(encoded), kind);
        }
        /// <summary>
        /// Decodes the base64 text and passes unspecified, so the kind comes only from the
        /// certificate's extension. A certificate without that extension reports unspecified, which
        /// AddCredential rejects. Invalid base64 throws, which GetCredentials catches and logs.
        /// </summary>
        public static ICredential LoadCredential(string ctext64)
        {
            return LoadCertificate(Convert.FromBase64String(ctext64), ServiceKind.unspecified);
        }
    }
}
