using System.Security.Cryptography;

namespace Security.Protection
{
    /// <summary>
    /// Derives key material from a password (PBKDF2, RFC 2898).
    /// </summary>
    public class Rfc2898Service
    {
        /// <summary>
        /// Iteration count of the derivation.
        /// </summary>
        public const int Iterations = 10000;

        public Rfc2898DeriveBytes DeriveBytes(string password, byte[] salt)
        {
            return DigestFactory.DeriveBytesRfc2898(password, salt, Iterations);
        }
    }
}
