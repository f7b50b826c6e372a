/*
 * Adapts RSA to the algorithm-driver contract: encryption and decryption use PKCS#1 v1.5 padding,
 * while signing and verification use SHA-256 with PKCS#1 v1.5 signature padding.
 */
using System.Security.Cryptography;
using BRIVOTEC.Security.Abstract;

namespace BRIVOTEC.Security.Drivers
{
    class RSADriver : IAlgorithmDriver
    {
        /// <summary>
        /// The key object must be an RSA instance, and any other type throws InvalidCastException.
        /// </summary>
        public byte[] Decrypt(object key, byte[] content)
            => ((RSA)key).Decrypt(content, RSAEncryptionPadding.Pkcs1);

        public byte[] Encrypt(object key, byte[] content)
            => ((RSA)key).Encrypt(content, RSAEncryptionPadding.Pkcs1);

        public byte[] Sign(object key, byte[] content)
            => ((RSA)key).SignData(content, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        public bool Verify(object key, byte[] content, byte[] signature)
            => ((RSA)key).VerifyData(content, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
