/*
 * Reports the implementation, key size, key exchange algorithm and private-key availability of a
 * key. It accepts either a certificate, whose RSA private key is used, or an asymmetric algorithm
 * directly.
 */
using DORLERIA.Security.Data;
using Common;
using Security.X509;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security
{
    public static class PrivateKeyUtility
    {
        public static SecurityKeyProviderInfo GetKeyInfo(object argument)
        {
            var info = new SecurityKeyProviderInfo();
            // A certificate without an RSA private key yields null, and the method returns an info
            // holding only defaults.
            if (argument is X509Certificate2 cert) argument = cert.GetRSAPrivateKey();
            if (argument is AsymmetricAlgorithm crypto)
            {
                info.Implementation = crypto.GetType().FullName;
                info.KeySize = crypto.KeySize;
                info.KeyExchange = crypto.KeyExchangeAlgorithm;
                if (crypto is RSA rsa)
                    try
                    {
                        // Tests private-key access by actually signing and discards the signature.
                        // On failure it logs a warning and leaves HasPrivateKey unset.
                        rsa.SignHash("".ToSHA256(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        info.HasPrivateKey = true;
                    }
                    catch (Exception exc)
                    {
                        Log.CreateWarning().WithHeader("W5125-10: private key access error:").WithExceptionData(exc).Submit();
                    }
            }
            return info;
        }

        public static string GetKeyInfoString(object argument) => PrivateKeyUtility.GetKeyInfo(argument).ToDebugString();
    }
}
