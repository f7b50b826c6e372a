using System.Text;

namespace Common {
    /// <summary>Digests of strings: the digest of the string's UTF-8 bytes.</summary>
    public static partial class StringExtensions {
        public static byte[] ToSHA256(this string argument) {
            return Encoding.UTF8.GetBytes(argument).ToSHA256();
        }

        public static byte[] ToSHA1(this string argument) {
            return Encoding.UTF8.GetBytes(argument).ToSHA1();
        }
    }
}
