/*
 * Signs and verifies data with an X.509 certificate's RSA key using SHA-256 and PKCS#1 v1.5
 * padding. Certificates whose key algorithm is not RSA are rejected with NotSupportedException.
 */
using Common;
using Serialization.BER;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security
{
    /// <summary>
    /// A series of PKCS1 related extension methods. These are meant to be more enjoyable to use and operate upon X509 certificates using RSA keys.
    /// </summary>
    public static class PKCS1
    {
        public static Byte[] ComputePKCS1Signature(this X509Certificate2 c, Byte[] tobesigned)
        {
            Byte[] signature;
            var ka = ObjectIdentifier.Parse(c.GetKeyAlgorithm());
            if (ka == X500.ObjectIdentifiers.RSA)
            {
                // SignData hashes the input itself, so tobesigned is the raw message, not a
                // digest.
                using (var rsa = c.GetRSAPrivateKey()) signature = rsa.SignData(tobesigned, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            else throw new NotSupportedException($"E4536-31: signature algorithm {ka} was not supported.");
            return signature;
        }
        public static Boolean VerifyPKCS1Signature(this X509Certificate2 c, Byte[] tobesigned, Byte[] verifydata)
        {
            Boolean verified;
            var ka = ObjectIdentifier.Parse(c.GetKeyAlgorithm());
            if (ka == X500.ObjectIdentifiers.RSA)
            {
                // The message is hashed with ToSHA256 and passed to VerifyHash, so that extension
                // must yield the same SHA-256 digest SignData computes, or valid signatures fail.
                using (var rsa = c.GetRSAPublicKey()) verified = rsa.VerifyHash(tobesigned.ToSHA256(), verifydata, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            else throw new NotSupportedException($"E4536-32: signature algorithm {ka} was not supported.");
            return verified;
        }
    }
}
