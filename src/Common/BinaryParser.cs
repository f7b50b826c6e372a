/*
 * Turns mixed text tokens (0x hex runs, decimal numbers, base64 blocks and whitespace) into one
 * byte array, appending each token's bytes in input order.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Common {
    public class BinaryParser {
        public byte[] Parse(string text) {
            MemoryStream ms = new MemoryStream();

            // Alternatives are tried in order, so a digit run is read as a number even when base64
            // letters follow; whitespace inside hex runs is stripped before decoding.
            string pattern = @"((0x[A-Fa-f0-9\s]+)|([0-9]+)|([\w\+\/]+\={0,3})|(\s+))";
            Regex tokenizer = new Regex(pattern);
            for (int pos = 0; pos < text.Length;) {
                Match m = tokenizer.Match(text, pos);
                // Match searches forward from pos, so this check rejects any text the pattern
                // would skip.
                if ((false == m.Success) || (pos != m.Index)) {
                    throw new ArgumentException("E2109-07: binary data was not matched.");
                }

                if (m.Groups[2].Success) {
                    // hexadecimal
                    ms.Write(ParseHexData(Regex.Replace(m.Value.Substring(2), @"\s", "")));
                }
                else if (m.Groups[3].Success) {
                    // numeric
                    Int64 v = Int64.Parse(m.Value);
                    // Numbers take the smallest of 1, 2, 4 or 8 bytes in BitConverter's machine
                    // order: 300 gives 0x2C 0x01 on little-endian.
                    if (v < (1 << 8)) {
                        ms.WriteByte((byte)v);
                    }
                    else if (v < (1 << 16)) {
                        ms.Write(BitConverter.GetBytes((UInt16)v));
                    }
                    else if (v < (1L << 32)) {
                        ms.Write(BitConverter.GetBytes((UInt32)v));
                    }
                    else {
                        ms.Write(BitConverter.GetBytes(v));
                    }
                }
                else if (m.Groups[4].Success) {
                    // base64 block
                    ms.Write(Convert.FromBase64String(m.Value));
                }
                else if (m.Groups[5].Success) {
                    // skip whitespace
                }
                else {
                    throw new ArgumentException("E2109-07: binary data was not matched.");
                }
                pos += m.Length;
            }

            return ms.ToArray();
        }

        private byte[] ParseHexData(string value) {
            // An odd digit count gets a leading zero, so 0xABC yields 0x0A 0xBC.
            if (0 != (value.Length % 2)) {
                // add odd byte at front
                value = "0" + value;
            }
            return HexEncoding.GetBytes(value);
        }
    }
}
