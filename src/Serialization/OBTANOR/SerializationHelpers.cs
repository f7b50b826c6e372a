/*
 * Adds BinaryReader and BinaryWriter extensions for variable-length integers, length-prefixed byte
 * buffers and tick-based timestamps. It also adds IS4450Serializer extensions that run the
 * serializer's reader and writer methods over streams and byte arrays. The stream-based wrappers
 * leave the caller's stream open, so several objects can be read from or written to one stream in
 * sequence.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using Common;

namespace Serialization.OBTANOR {
    public static class BinaryReaderWriterExtensions {
        public static int ReadVarInt32(this BinaryReader reader) {
            // Decodes a 64-bit value by pulling bytes one at a time through the ReadByte delegate,
            // then narrows it to int by a cast.
            return (int)IntegerEncoding.Decode(reader.ReadByte);
        }
        public static long ReadVarInt64(this BinaryReader reader) {
            return IntegerEncoding.Decode(reader.ReadByte);
        }
        public static byte[] ReadVarBuffer(this BinaryReader reader) {
            // The length prefix is read first; ReadBytes returns fewer bytes than asked for when
            // the stream ends early.
            return (reader.ReadBytes(ReadVarInt32(reader)));
        }
        public static DateTime ReadDateTime(this BinaryReader reader) {
            // Only ticks are stored, so the value comes back as UTC whatever Kind it had when
            // written.
            return new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        }
        public static void WriteVarInt32(this BinaryWriter writer, int argument) {
            // Encode fills the 16-byte scratch buffer and returns how many bytes it used, and only
            // those bytes are written.
            byte[] temp = new byte[16];
            writer.Write(temp, 0, IntegerEncoding.Encode(argument, temp));
        }
        public static void WriteVarInt64(this BinaryWriter writer, long argument) {
            byte[] temp = new byte[16];
            writer.Write(temp, 0, IntegerEncoding.Encode(argument, temp));
        }
        public static void WriteVarBuffer(this BinaryWriter writer, byte[] buffer) {
            // Writes the length before the bytes, matching the order ReadVarBuffer reads them.
            WriteVarInt32(writer, buffer.Length);
            writer.Write(buffer);
        }
        public static void WriteDateTime(this BinaryWriter writer, DateTime argument) {
            writer.Write(argument.Ticks);
        }
    }
    public static class IS4450SerializerExtensions {
        public static T DeserializeFromStream<T>(this IS4450Serializer s, Stream stream) {
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true)) {
                // The cast throws InvalidCastException when the object read is not a T.
                return (T)s.DeserializeFromReader(reader);
            }
        }
        public static T DeserializeFromBuffer<T>(this IS4450Serializer s, byte[] buffer) {
            using (MemoryStream stream = new MemoryStream(buffer))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true)) {
                return (T)s.DeserializeFromReader(reader);
            }
        }
        public static void SerializeToStream(this IS4450Serializer s, Stream stream, object argument) {
            using (BinaryWriter writer = new InternalBinaryWriter(stream)) {
                s.SerializeToWriter(writer, argument);
            }
        }
        public static byte[] SerializeToArray(this IS4450Serializer s, object argument) {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
                s.SerializeToWriter(writer, argument);
                // ToArray is taken while the writer is still open; the writer leaves the memory
                // stream open, and the outer using disposes it.
                return stream.ToArray();
            }
        }

        private class InternalBinaryWriter : BinaryWriter {
            private bool _leaveopen;
            public InternalBinaryWriter(Stream s)
                : base(s, Encoding.UTF8, true) {
                _leaveopen = true;
            }

            /// <summary>
            /// Does not call base.Dispose, and with _leaveopen set the stream is not closed, so the
            /// caller's stream stays usable after SerializeToStream.
            /// </summary>
            protected override void Dispose(bool disposing) {
                if (disposing) {
                    if (_leaveopen) {
                        // do nothing
                    } else {
                        this.OutStream.Close();
                    }
                }
            }
        }
    }
}
