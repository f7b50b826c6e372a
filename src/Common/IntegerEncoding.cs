using System;

namespace Common {
    /// <summary>
    /// Variable-length signed integers: the value is zigzag-mapped (0, -1, 1, -2, 2 ... become
    /// 0, 1, 2, 3, 4 ...), then written in 7-bit groups, lowest group first, with the high bit of
    /// each byte set while more bytes follow. Values from -64 to 63 take one byte, a 64-bit value
    /// at most ten.
    /// </summary>
    public static class IntegerEncoding {
        /// <summary>The longest encoding of a 64-bit value, in bytes.</summary>
        public const int MaximumLength = 10;

        /// <summary>Writes the value at the start of the buffer and returns the number of bytes
        /// written.</summary>
        public static int Encode(long value, byte[] buffer) {
            if (null == buffer) { throw new ArgumentNullException(nameof(buffer)); }
            var v = (ulong)((value << 1) ^ (value >> 63));
            var count = 0;
            while (0x80 <= v) {
                buffer[count++] = (byte)(0x80 | (v & 0x7F));
                v >>= 7;
            }
            buffer[count++] = (byte)v;
            return count;
        }

        /// <summary>Reads one value, taking its bytes one by one from next.</summary>
        public static long Decode(Func<byte> next) {
            if (null == next) { throw new ArgumentNullException(nameof(next)); }
            ulong v = 0;
            for (var i = 0; ; i++) {
                if (MaximumLength <= i) {
                    throw new FormatException("E4284-09: variable-length integer was too long.");
                }
                var b = next();
                v |= (ulong)(b & 0x7F) << (7 * i);
                if (0 == (b & 0x80)) {
                    break;
                }
            }
            return (long)(v >> 1) ^ -(long)(v & 1);
        }
    }
}
