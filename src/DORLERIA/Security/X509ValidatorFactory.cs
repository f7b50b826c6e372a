/*
 * Creates chain validators behind the IChainValidator interface. Every public overload returns a
 * PfxChainValidator, and one also takes a trust manager.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Security.Abstract;
using DORLERIA.Security.Chain;
using System.Security.Cryptography;

namespace DORLERIA.Security {
    public static class X509ValidatorFactory {
        public static IChainValidator CreateChainValidator(ICertificateTrustManager trust, X509Certificate2Collection argcerts) {
            return new PfxChainValidator(trust, argcerts);
        }

        public static IChainValidator CreateChainValidator(params X509Certificate2[] argcerts) {
            return new PfxChainValidator(argcerts);
        }

        public static IChainValidator CreateChainValidator(X509Certificate2Collection argcerts) {
            return new PfxChainValidator(argcerts);
        }

        /// <summary>
        /// Rebuilds the certificate from its raw bytes and reattaches the private key only when it
        /// is RSA. A certificate with any other private key throws NotSupportedException, and one
        /// without a private key comes back without one.
        /// </summary>
        private static X509Certificate2 CloneCertificate(X509Certificate2 certificate) {
            X509Certificate2 result = new X509Certificate2(certificate.RawData);
            if(certificate.HasPrivateKey) {
                RSA privatekey = certificate.GetRSAPrivateKey();
                if(privatekey == null) {
                    throw new NotSupportedException();
                }
                result = result.CopyWithPrivateKey(certificate.GetRSAPrivateKey());
            }
            return result;
        }
    }
}
