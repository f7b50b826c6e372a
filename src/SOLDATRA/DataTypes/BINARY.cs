/*
 * Describes a fixed-length byte array whose width is the declared length. It is serialized as
 * VARBINARY, and extraction copies exactly MaximumLength bytes starting at the record position.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes
{
    class BINARY: FixedLengthDataType
    {
        public override string CType => "unsigned char *";

        public BINARY()
            : base(DataTypeIdentifier.BINARY)
        {
        }
            
        public override Type GetRuntimeType()
        {
            return typeof(Byte[])  ;
        }

        protected override DataTypeIdentifier GetSerializationDataType()
        {
            return DataTypeIdentifier.VARBINARY;
        }

        /// <summary>
        /// With no length set, MaximumLength is 0 and an empty array is returned. Array.Copy throws
        /// when the buffer is shorter than offset plus length.
        /// </summary>
        public override object ExtractRecordValue(Byte[] buffer, int offset)
        {
            int length = this.MaximumLength;
            byte[] data = new byte[length];
            Array.Copy(buffer, offset, data, 0, length);
            return data;
        }
        
        public override object ExtractBareValue(Byte[] buffer)
        {
            return this.ExtractRecordValue(buffer, 0);
        }
    }
}
