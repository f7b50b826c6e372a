using System.Security.Cryptography;

namespace Security
{
    /// <summary>
    /// Selected digest algorithm factory: Microsoft defaults, inbuilt and strict secure digest algorithms are returned.
    /// </summary>
    public static class DigestFactory
    {
        public static HashAlgorithm CreateSHA256() => SHA256.Create();
        /// <summary>
        /// The iteration count and salt come from the caller; the hash is fixed to SHA1, so
        /// changing it alters every derived key.
        /// </summary>
        public static Rfc2898DeriveBytes DeriveBytesRfc2898(string password, byte[] salt, int it) => new Rfc2898DeriveBytes(password, salt, it, HashAlgorithmName.SHA1);
    }
}
