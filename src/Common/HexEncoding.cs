using System;
using System.Text;

namespace Common {
    /// <summary>Hexadecimal text of binary data: uppercase on output, either case on input.</summary>
    /// <see cref="Base32Encoding"/>
    public static class HexEncoding {
        private const string Digits = "0123456789ABCDEF";

        public static string GetString(byte[] buffer) {
            if (null == buffer) { throw new ArgumentNullException(nameof(buffer)); }
            return GetString(buffer, 0, buffer.Length);
        }

        public static string GetString(byte[] buffer, int offset, int count) {
            if (null == buffer) { throw new ArgumentNullException(nameof(buffer)); }
            var s = new StringBuilder(2 * count);
            for (var i = offset; i < offset + count; i++) {
                s.Append(Digits[buffer[i] >> 4]);
                s.Append(Digits[buffer[i] & 15]);
            }
            return s.ToString();
        }

        /// <summary>Parses an even number of hex digits; anything else throws FormatException.</summary>
        public static byte[] GetBytes(string s) {
            if (null == s) { throw new ArgumentNullException(nameof(s)); }
            if (0 != s.Length % 2) {
                throw new FormatException("E2756-12: hex data had an odd number of digits.");
            }
            var result = new byte[s.Length / 2];
            for (var i = 0; i < result.Length; i++) {
                result[i] = (byte)((GetDigit(s[2 * i]) << 4) | GetDigit(s[2 * i + 1]));
            }
            return result;
        }

        private static int GetDigit(char c) {
            if ('0' <= c && c <= '9') return c - '0';
            if ('A' <= c && c <= 'F') return c - 'A' + 10;
            if ('a' <= c && c <= 'f') return c - 'a' + 10;
            throw new FormatException("E2756-13: hex data was malformed.");
        }
    }
}
