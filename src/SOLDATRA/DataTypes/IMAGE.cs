/*
 * Describes a large binary object held in the record as an 8-byte DB_UI64 value. It is surfaced as
 * a byte array and serialized as the network binary type. It restates the CType and IsImage values
 * that ImageDataType already gives.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Load;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes
{
    class IMAGE : ImageDataType
    {
        public override string CType => "DB_UI64";
        public override bool IsImage => true;

        public IMAGE()
            : base(DataTypeIdentifier.IMAGE)
        {
        }

        public override Type GetRuntimeType() => typeof(byte[]);

        protected override DataTypeIdentifier GetSerializationDataType()
        {
            return DataTypeIdentifier.NETWORK_BINARY;
        }
    }
}
