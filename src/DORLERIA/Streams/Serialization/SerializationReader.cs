/*
 * Binary reader for the serializer's format that uses UTF-8 and leaves the stream open when
 * disposed.
 */
using System;
using System.IO;
using System.Text;


namespace DORLERIA.Streams.Serialization
{
    public class SerializationReader : BinaryReader
    {
        public SerializationReader(Stream stream) : base(stream, Encoding.UTF8, true)
        {
        }


        public byte[] ReadBuffer()
        {
            var length = Read7BitEncodedInt();

            // On seekable streams, a length beyond the remaining bytes is rejected before anything
            // is read.
            if (BaseStream.CanSeek && length > BaseStream.Length - BaseStream.Position)
                throw new EndOfStreamException();

            return ReadBytes(length);
        }

        public long ReadVarInteger() => Common.IntegerEncoding.Decode(() => ReadByte());

        /// <summary>
        /// Ticks are read as UTC.
        /// </summary>
        public DateTime ReadDateTime() => new DateTime(ReadInt64(), DateTimeKind.Utc);
    }
}
