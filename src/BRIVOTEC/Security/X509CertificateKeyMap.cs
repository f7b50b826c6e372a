using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Common;
using BRIVOTEC.Security.Abstract;
using Security.X509;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// X.509 certificates by key identifier (the Base32 of the SHA-1 of the subject public key
    /// info), as access tickets name their signers.
    /// </summary>
    public class X509CertificateKeyMap : ICertificateKeyMap
    {
        private readonly Dictionary<string, X509Certificate2> _map = new Dictionary<string, X509Certificate2>();

        /// <summary>
        /// Null when no certificate has the key.
        /// </summary>
        public X509Certificate2 Lookup(string keyid)
        {
            lock (_map)
            {
                _map.TryGetValue(keyid, out var cert);
                return cert;
            }
        }

        /// <summary>
        /// False when a certificate of the key was already there (the first one stays).
        /// </summary>
        public bool Insert(X509Certificate2 cert)
        {
            var keyid = cert.GetKeyIdentifier().ToBase32();
            lock (_map)
            {
                if (_map.ContainsKey(keyid)) return false;
                _map.Add(keyid, cert);
                return true;
            }
        }
    }
}
