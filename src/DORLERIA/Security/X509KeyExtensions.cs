/*
 * Finds private keys for certificates through PrivateKeyManager, using an identifier derived from
 * the certificate's DER encoding. RSA lookups fall back to the key attached to the certificate
 * itself when the manager has none.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Serialization.BER;
using static Common.LogMessageExtensions;

namespace DORLERIA.Security {
    public static class X509KeyExtensions {
        static Boolean ShowWarnings => ClassTrace.IsTraceEnabled(typeof(X509KeyExtensions));

        public static T GetPrivateKey<T>(this X509Certificate2 c) where T : class {
            // Looks the key up by the identifier from GetDORLERIAKeyIdentifier, not by thumbprint.
            return PrivateKeyManager.Instance.GetPrivateKey<T>(c.GetDORLERIAKeyIdentifier());
        }

        public static RSA GetRSAPrivateKeyDORLERIA(this X509Certificate2 c) {
            RSA result;
            // The missing cached key is logged only when tracing is enabled for this class. If the
            // certificate's own key is also missing, a warning is always logged and null is
            // returned.
            if((result = c.GetPrivateKey<RSA>()) == null) {
                if(ShowWarnings) {
                    Log.CreateWarning().WithHeader("W5073-29: PFX cached private-key not available.").Submit();
                }
                if((result = c.GetRSAPrivateKey()) == null) {
                    Log.CreateWarning().WithHeader("W5073-30: PFX private-key not available.").Submit();
                }
            }
            return result;
        }

        public static Byte[] GetDORLERIAKeyIdentifier(this X509Certificate2 cert) {
            var certbn = BERNode.Parse(cert.RawData);
            var tbscert = certbn.Nodes[0];
            var skinode = tbscert.Nodes[6];
            // Hashes with SHA-1 the full encoding of the seventh TBSCertificate element. That
            // element is subjectPublicKeyInfo when the version field is present, so certificates
            // sharing a key get the same identifier.
            Byte[] result = skinode.GetOuterBytes().ToSHA1();
            return result;
        }
    }
}
