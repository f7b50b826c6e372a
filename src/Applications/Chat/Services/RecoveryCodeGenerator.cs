using Common;
using System.Text;

namespace Applications.Chat.Services
{
    /// <summary>
    /// Credentials recovery code generation.
    /// </summary>
    internal class RecoveryCodeGenerator
    {
        /// <summary>
        /// Generates data for a credential recovery code.
        /// </summary>
        /// <returns>a hex-encoded set of bytes.</returns>
        public static string GenerateRecoveryCode()
        {
            string result;
            // 20 bytes from the cryptographic random number generator, formatted by
            // DigestFormatter.To20String.
            byte[] array = new byte[20];

            var rng = System.Security.Cryptography.RandomNumberGenerator.Create();

            rng.GetBytes(array);

            result = DigestFormatter.To20String(array);

            return result;
        }
    }
}
