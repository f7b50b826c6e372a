/*
 * Decodes large objects in network records. Each slot has an 8-byte header of two 32-bit integers
 * read with BitConverter: the length, then the data position relative to the slot. The bytes at
 * that position are copied out. The text subclass decodes them as UTF-8, and the image subclass
 * returns them unchanged.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using System;
using System.Text;

namespace SOLDATRA.DataTypes.Network
{
    abstract class NetworkBlob : DataType, IDataTypeAlias
    {
        public NetworkBlob(DataTypeIdentifier dbtypeid)
            : base(dbtypeid, 8)
        {

        }

        public override object ExtractRecordValue(byte[] buffer, int offset)
        {
            // Example: at offset 20, a length of 3 and a relative position of 8 copy bytes 28
            // through 30, which lie right after the header.
            int length = BitConverter.ToInt32(buffer, offset);
            int lobposition = offset + BitConverter.ToInt32(buffer, offset + 4);

            byte[] data = new byte[length];
            Array.Copy(buffer, lobposition, data, 0, length);
            return data;
        }
    }

    class TEXT_NetworkBlob : NetworkBlob
    {
        public TEXT_NetworkBlob() : base(DataTypeIdentifier.NETWORK_CHAR)
        {
        }

        public override Type GetRuntimeType()
        {
            return typeof(string);
        }

        public override object ExtractRecordValue(byte[] buffer, int offset)
        {
            // The base always returns a byte array, so this cast holds.
            byte[] rawbytes = (byte[])base.ExtractRecordValue(buffer, offset);
            return Encoding.UTF8.GetString(rawbytes);
        }
    }

    class IMAGE_NetworkBlob : NetworkBlob
    {
        public IMAGE_NetworkBlob() : base(DataTypeIdentifier.NETWORK_BINARY)
        {
        }

        public override Type GetRuntimeType()
        {
            return typeof(byte[]);
        }

        public override object ExtractRecordValue(byte[] buffer, int offset)
        {
            return (byte[])base.ExtractRecordValue(buffer, offset);
        }
    }
}
