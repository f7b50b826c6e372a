using System;
using System.IO;
using System.Text;

namespace Common {
    /// <summary>
    /// Compact binary values on streams: integers as <see cref="IntegerEncoding"/> writes them,
    /// buffers and strings as such an integer length followed by the bytes (strings in UTF-8;
    /// a null string has length -1). Reads throw EndOfStreamException when the stream ends early.
    /// </summary>
    public static class NBStreamExtensions {
        public static void WriteVarInteger(this Stream stream, long value) {
            var buffer = new byte[IntegerEncoding.MaximumLength];
            var count = IntegerEncoding.Encode(value, buffer);
            stream.Write(buffer, 0, count);
        }

        public static long ReadVarInteger(this Stream stream) {
            return IntegerEncoding.Decode(() => ReadByteOrThrow(stream));
        }

        /// <summary>Reads a value and casts it to int; larger values wrap.</summary>
        public static int ReadVarInt32(this Stream stream) {
            return (int)ReadVarInteger(stream);
        }

        public static void WriteVarBuffer(this Stream stream, byte[] buffer) {
            if (null == buffer) { throw new ArgumentNullException(nameof(buffer)); }
            WriteVarInteger(stream, buffer.Length);
            stream.Write(buffer, 0, buffer.Length);
        }

        public static byte[] ReadVarBuffer(this Stream stream) {
            var count = ReadVarInteger(stream);
            if (count < 0) {
                throw new InvalidDataException("E4285-21: buffer length was negative.");
            }
            return ReadBuffer(stream, count);
        }

        public static void WriteString(this Stream stream, string value) {
            if (null == value) {
                WriteVarInteger(stream, -1);
            }
            else {
                var bytes = Encoding.UTF8.GetBytes(value);
                WriteVarInteger(stream, bytes.Length);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public static string ReadString(this Stream stream) {
            var count = ReadVarInteger(stream);
            if (-1 == count) {
                return null;
            }
            if (count < 0) {
                throw new InvalidDataException("E4285-22: string length was negative.");
            }
            return Encoding.UTF8.GetString(ReadBuffer(stream, count));
        }

        /// <summary>Reads exactly count bytes.</summary>
        public static byte[] ReadBuffer(this Stream stream, long count) {
            if (stream.CanSeek && count > stream.Length - stream.Position) {
                throw new EndOfStreamException("E4285-23: stream ended within a buffer.");
            }
            var result = new byte[count];
            var offset = 0;
            while (offset < result.Length) {
                var read = stream.Read(result, offset, result.Length - offset);
                if (0 == read) {
                    throw new EndOfStreamException("E4285-23: stream ended within a buffer.");
                }
                offset += read;
            }
            return result;
        }

        private static byte ReadByteOrThrow(Stream stream) {
            var b = stream.ReadByte();
            if (b < 0) {
                throw new EndOfStreamException("E4285-24: stream ended within an integer.");
            }
            return (byte)b;
        }
    }
}
