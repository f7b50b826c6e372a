using System;
using System.IO;
using System.Text;

namespace Common {
    /// <summary>
    /// Multi-line dumps of binary data for logs and the shell: per line the offset (8 hex
    /// digits), width bytes in hex and the same bytes as text, printable ASCII as is and
    /// anything else as '.'. Lines end in '\n'; null gives "(null)".
    /// </summary>
    public static class HexDump {
        public static string Convert(this byte[] buffer, int width = 16) {
            return null == buffer ? NullText : Convert(buffer, 0, buffer.Length, width);
        }

        public static string Convert(byte[] buffer, int offset, int count, int width = 16) {
            if (null == buffer) {
                return NullText;
            }
            if (width < 1) {
                throw new ArgumentOutOfRangeException(nameof(width), "E2110-01: hex dump width must be positive.");
            }
            var s = new StringBuilder();
            for (var line = 0; line < count; line += width) {
                var n = Math.Min(width, count - line);
                s.Append(line.ToString("X8")).Append("  ");
                for (var i = 0; i < width; i++) {
                    s.Append(i < n ? buffer[offset + line + i].ToString("X2") + " " : "   ");
                }
                s.Append(' ');
                for (var i = 0; i < n; i++) {
                    var b = buffer[offset + line + i];
                    s.Append(0x20 <= b && b < 0x7F ? (char)b : '.');
                }
                s.Append('\n');
            }
            return s.ToString();
        }

        /// <summary>Dumps the stream from its position to its end.</summary>
        public static string Convert(Stream stream, int width = 16) {
            if (null == stream) {
                return NullText;
            }
            using (var m = new MemoryStream()) {
                stream.CopyTo(m);
                return Convert(m.ToArray(), width);
            }
        }

        private const string NullText = "(null)";
    }
}
