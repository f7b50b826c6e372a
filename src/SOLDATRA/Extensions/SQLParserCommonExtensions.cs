/*
 * Writes a 16-bit value little-endian, low byte first, so 0x1234 writes 0x34 and then 0x12.
 */
using System.IO;

namespace SOLDATRA.Extensions
{
    internal static class SQLParserCommonExtensions
    {
        public static void WriteInt16(this Stream stream, short value)
        {
            stream.WriteByte((byte)(value & 0xFF));
            stream.WriteByte((byte)(value >> 8));
        }
    }
}
