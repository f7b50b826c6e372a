/*
 * Variable-length byte array held with the base's 4-byte header. Extraction returns the copied raw
 * bytes, and the C type is an unsigned char pointer.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes
{
    class VARBINARY : VariableLengthDataType
    {
        public override string CType => "unsigned char *";

        public VARBINARY() : base(DataTypeIdentifier.VARBINARY)
        {
        }
        public override Type GetRuntimeType() => typeof(Byte[])  ;
    }
}
