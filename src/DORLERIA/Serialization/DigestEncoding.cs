/*
 * Converts digest bytes to and from text via Common.Base32Encoding; decoding a null or empty
 * string yields null instead of bytes.
 */
using Common;
using System.Security.Cryptography;
using System.Text;

namespace DORLERIA.Serialization
{
    public static class DigestEncoding
    {
        public static string Encode(byte[] digest)
        {
            return Common.Base32Encoding.GetString(digest);
        }

        public static byte[] Decode(string s)
        {
            return !string.IsNullOrEmpty(s) ? Common.Base32Encoding.GetBytes(s) : null;
        }
    }
}
