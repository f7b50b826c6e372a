using System;
using System.Text;
using Common.Exceptions;

namespace Common {
    /// <summary>Replacement for broken algorithm used to sort of decode and encoded base32.</summary>
    /// <see cref="HexEncoding"/>
    [GeneratorIgnore]
    public class Base32Encoding {
        /// <summary>
        /// Uppercase alphabet only. TryGetBytes uses IndexOf, so lowercase letters and '=' padding
        /// are rejected.
        /// </summary>
        public static readonly string Table = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// Every 5 input bytes (40 bits) become 8 characters of 5 bits each. No padding is emitted,
        /// so {0xFF} encodes as "74".
        /// </summary>
        public static string GetString(byte[] buffer) {
            StringBuilder s = new StringBuilder();
            int b;
            int i;
            int left = 0;

            if (null == buffer) { throw new ArgumentNullException(); }

            for (i = 0; i < buffer.Length; i++) {
                byte v = buffer[i];
                // i % 5 is the byte's position in its 5-byte group. left carries the byte's unused
                // low bits, shifted into the high end of the next 5-bit digit.
                switch (i % 5) {
                    case 0:
                        // 00000123
                        b = v >> 3;
                        s.Append(Table[b]);
                        // and 00000XXX
                        left = (v & 7) << 2;
                        break;
                    case 1:
                        // 00XXX45
                        b = left | (v >> 6);
                        s.Append(Table[b]);
                        // 00000 0XX
                        b = (v & 62) >> 1;
                        s.Append(Table[b]);
                        // 0000X
                        left = (v & 1) << 4;
                        break;
                    case 2:
                        // XXXX
                        b = left | (v >> 4);
                        s.Append(Table[b]);
                        // and XXXXX
                        left = (v & 15) << 1;
                        break;
                    case 3:
                        // X
                        b = left | (v >> 7);
                        s.Append(Table[b]);
                        // XXXXXX
                        b = (v & 124) >> 2;
                        s.Append(Table[b]);
                        // and XX000
                        left = (v & 3) << 3;
                        break;
                    case 4:
                        // 000XXX67
                        b = left | (v >> 5);
                        s.Append(Table[b]);
                        // 000 XXXXX
                        b = v & 31;
                        s.Append(Table[b]);
                        break;
                }
            }

            // residue v = 0
            if (0 != i % 5) {
                // left short?
                s.Append(Table[left]);
            }

            // A trailing partial group was flushed as one extra digit with zero low bits, so 1
            // byte gives 2 characters and 6 bytes give 10.
            return s.ToString();
        }

        /// <summary>
        /// Null throws ArgumentNullException; any character outside Table throws
        /// Base32EncodingException.
        /// </summary>
        public static byte[] GetBytes(string s) {
            if (null == s) { throw new ArgumentNullException(); }

            byte[] result;
            if (false == TryGetBytes(s, out result)) {
                throw new Base32EncodingException("E2756-02: BASE32 data was malformed.");
            }
            return result;
        }

        /// <summary>Attempts to parse a base32 string, or reports an error if the content is invalid.</summary>
        public static bool TryGetBytes(string s, out byte[] result) {
            if (null == s) {
                result = null;
                return false;
            }

            // Rounds down: "74" (10 bits) gives 1 byte, and 8 characters give 5 bytes. Leftover
            // bits that do not fill a byte are dropped.
            int size = s.Length * 5 / 8;
            result = new byte[size];

            int ri = 0;
            int rv = 0;
            int left = 0;
            int i;
            for (i = 0; i < s.Length; i++) {
                char c = s[i];
                int v = Table.IndexOf(c);
                if (0 > v) {
                    // result is left as the partly filled array, not null, so callers must ignore
                    // it when false is returned.
                    return false;
                }

                // i % 8 is the character's position in its 8-character group. A byte is written
                // each time 8 bits have accumulated: at positions 1, 3, 4, 6 and 7.
                switch (i % 8) {
                    case 0:
                        // XXXXX
                        rv = v << 3;
                        // case: 1
                        break;
                    case 1:
                        // 000xx XXX
                        rv |= (v >> 2);
                        // and then 000 00x
                        left = (v & 3) << 6;
                        result[ri++] = (byte)rv;
                        // case: 2
                        break;
                    case 2:
                        // 0xxxx X00
                        rv = left | (v << 1);
                        // case: 3
                        break;
                    case 3:
                        // xXXXX
                        rv |= v >> 4;
                        // and 000 XXXX
                        left = (v & 15) << 4;
                        result[ri++] = (byte)rv;
                        // case: 4
                        break;
                    case 4:
                        // XXXXX
                        rv = left | (v >> 1);
                        // and 0000 000X
                        left = (v & 1) << 7;
                        result[ri++] = (byte)rv;
                        // case 5
                        break;
                    case 5:
                        // 0XXXX 0000
                        rv = left | (v << 2);
                        // case 6
                        break;
                    case 6:
                        // Xx  000b
                        rv |= v >> 3;
                        // 0 0000 0XXX
                        left = (v & 7) << 5;
                        result[ri++] = (byte)rv;
                        // case 7
                        break;
                    case 7:
                        // 00000 = 0
                        rv = left | v;
                        // Finishes the group's fifth byte; the next character starts a new group.
                        result[ri++] = (byte)rv;
                        break;
                }
            }
            // early termination condition is not caught here.
            // because early termination of '0' does not cause an exception
            // and because the excess number of bytes returned is equivalent
            // to an overflow of Base32 value AAAAABBBBB which is truncated
            // to fit into 4 bytes which is covered as the last case
            return true;
        }

    }
}
