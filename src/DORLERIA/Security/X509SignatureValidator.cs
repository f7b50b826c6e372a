/*
 * Checks that a certificate's signature verifies against a given issuer's public key. The signed
 * bytes are taken from the certificate's own DER. The signature OID selects the hash, and ECDSA
 * signatures are converted from DER to the fixed-width form the .NET key expects. A failed check
 * returns false and logs a warning, while an OID not listed throws NotSupportedException.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Serialization.BER;
using static Common.LogMessageExtensions;

namespace DORLERIA.Security {
    internal static class X509SignatureValidator {

        private static void Trace(bool condition, LogSeverity severity, String message, params Object[] data) {
            if(condition) {
                Log.Create(severity).WithHeader("[{0,-30}] {1}", nameof(X509SignatureValidator), message).WithData(data).Submit();
            }
        }

        public static Boolean CheckSignature(X509Certificate2 cert, X509Certificate2 issuer) {
            Boolean result;
            Byte[] x509bytes = cert.RawData;
            HashAlgorithmName algo;
            // RSA and ECDSA OIDs are both mapped to a hash; verification below uses the issuer's
            // EC key for ECDSA and its RSA key with PKCS#1 padding otherwise.
            switch(cert.SignatureAlgorithm.Value) {
                case "1.2.840.113549.1.1.5":
                case "1.2.840.10045.4.1":
                    algo = HashAlgorithmName.SHA1;
                    break;
                case "1.2.840.113549.1.1.11":
                case "1.2.840.10045.4.3.2":
                    algo = HashAlgorithmName.SHA256;
                    break;
                case "1.2.840.113549.1.1.12":
                case "1.2.840.10045.4.3.3":
                    algo = HashAlgorithmName.SHA384;
                    break;
                case "1.2.840.113549.1.1.13":
                case "1.2.840.10045.4.3.4":
                    algo = HashAlgorithmName.SHA512;
                    break;
                default:
                    throw new NotSupportedException("E5002-15: signature algorithm " + cert.SignatureAlgorithm?.ToString() + " was not supported.");
            }
            var outerbn = BERNode.Parse(x509bytes);
            // A certificate is SEQUENCE { tbsCertificate, signatureAlgorithm, signatureValue }.
            // The signature is checked over the complete tbsCertificate encoding, tag and length
            // included, taken from element 0.
            var sigbn = outerbn.Nodes[2];
            Byte[] signature = sigbn.GetBitString();
            var tbscertbn = outerbn.Nodes[0];
            var tbscertbytes = tbscertbn.GetOuterBytes();
            if(cert.SignatureAlgorithm.Value.StartsWith("1.2.840.10045.")) {
                // ECDSA: the value is SEQUENCE { r, s }, which the issuer's EC key takes as r and s,
                // each left-padded to the key's size.
                using(var issuerkey = issuer.GetECDsaPublicKey()) {
                    // A shorter integer is right-aligned in its half and keeps leading zeros. For
                    // example, a 256-bit key gives a size of 32, so a 31-byte r lands at offset 1
                    // and s fills bytes 32 to 63. A 521-bit key gives (521+7)/8 = 66.
                    var size = (issuerkey.KeySize + 7) / 8;
                    var rs = BERNode.Parse(signature).Nodes;
                    var rsbytes = new Byte[2 * size];
                    for(var i = 0; i < 2; ++i) {
                        var v = rs[i].GetUnsignedInteger();
                        Array.Copy(v, 0, rsbytes, (i + 1) * size - v.Length, v.Length);
                    }
                    // The default signature format for ECDsa.VerifyData is IEEE P1363, r followed
                    // by s, which is the layout built above.
                    result = issuerkey.VerifyData(tbscertbytes, rsbytes, algo);
                }
            }
            else {
                using(var issuerkey = issuer.GetRSAPublicKey()) {
                    result = issuerkey.VerifyData(tbscertbytes, signature, algo, RSASignaturePadding.Pkcs1);
                }
            }
            // Only a false result is logged, while exceptions from parsing or key loading
            // propagate to the caller.
            if(!result) {
                Trace(true, LogSeverity.warning, "W4812-04: signature "
                    + cert.Subject + " <- " + issuer.Subject
                    + " was not accepted (" + issuer.GetCertHashString() + ").",
                    "SubjectCert: " + cert,
                    "IssuerCert: " + issuer,
                    "HashAlgorithm: " + algo);
            }
            return result;
        }
    }
}
