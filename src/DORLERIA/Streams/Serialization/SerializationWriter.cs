/*
 * Binary writer matching SerializationReader: it uses UTF-8 and leaves the stream open on dispose.
 */
using System;
using System.IO;
using System.Text;


namespace DORLERIA.Streams.Serialization
{
    public class SerializationWriter : BinaryWriter
    {
        public SerializationWriter(Stream output) : base(output, Encoding.UTF8, true)
        {
        }


        public void WriteBuffer(byte[] argument)
        {
            // Writes a 7-bit encoded length prefix and then the bytes, the layout ReadBuffer
            // expects.
            Write7BitEncodedInt(argument.Length); Write(argument, 0, argument.Length);
        }

        public void WriteVarInteger(long value)
        {
            // Encodes into a 12-byte scratch array and writes only the bytes used.
            var bytes = new byte[12]; var count = Common.IntegerEncoding.Encode(value, bytes);

            this.Write(bytes, 0, count);
        }

        public void WriteDateTime(DateTime argument) => Write(argument.Ticks);
    }
}
