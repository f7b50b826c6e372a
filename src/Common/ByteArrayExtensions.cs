using System;
using System.Security.Cryptography;

namespace Common {
    /// <summary>Digests, encodings and slicing of byte arrays.</summary>
    public static class ByteArrayExtensions {
        /// <summary>Uppercase hex text of the whole buffer, two characters a byte.</summary>
        public static string ToHex(this byte[] buffer) {
            return HexEncoding.GetString(buffer);
        }

        /// <summary>Uppercase hex text of at most length bytes from offset; the length is cut to
        /// what the buffer holds.</summary>
        public static string ToHex(this byte[] buffer, int offset, int length) {
            if (null == buffer) { throw new ArgumentNullException(nameof(buffer)); }
            return HexEncoding.GetString(buffer, offset, Math.Min(length, buffer.Length - offset));
        }

        public static byte[] ToSHA256(this byte[] buffer) {
            using (var algorithm = SHA256.Create()) {
                return algorithm.ComputeHash(buffer);
            }
        }

        public static byte[] ToSHA1(this byte[] buffer) {
            using (var algorithm = SHA1.Create()) {
                return algorithm.ComputeHash(buffer);
            }
        }

        /// <summary>A copy of count bytes from offset.</summary>
        public static byte[] Extract(this byte[] buffer, int offset, int count) {
            if (null == buffer) { throw new ArgumentNullException(nameof(buffer)); }
            var result = new byte[count];
            Buffer.BlockCopy(buffer, offset, result, 0, count);
            return result;
        }

        public static byte[] Extract(this byte[] buffer, long offset, long count) {
            return Extract(buffer, checked((int)offset), checked((int)count));
        }

        /// <summary>XORs the operand into the buffer in place; both must have the same length.</summary>
        public static void Xor(this byte[] buffer, byte[] operand) {
            if (null == buffer) { throw new ArgumentNullException(nameof(buffer)); }
            if (null == operand) { throw new ArgumentNullException(nameof(operand)); }
            if (buffer.Length != operand.Length) {
                throw new ArgumentException("E2756-11: XOR operands differ in length.");
            }
            for (var i = 0; i < buffer.Length; i++) {
                buffer[i] ^= operand[i];
            }
        }

        /// <summary>A copy of the buffer; null stays null.</summary>
        public static byte[] CloneBuffer(this byte[] buffer) {
            return (byte[])buffer?.Clone();
        }
    }
}
