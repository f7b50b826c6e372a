/*
 * Describes the 8-byte signed integer. Values are assembled from eight little-endian bytes by the
 * shared ExtractInt64 helper, the C type is DB_SI64, and the default-value load pushes an Int64
 * zero.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Load;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes
{
    class BIGINT : NumericDataType
    {
        public override string CType => "DB_SI64";

        public BIGINT() 
            : base(DataTypeIdentifier.BIGINT, 8)
        { 
        }

        public override Type GetRuntimeType() => typeof(Int64);

        public override Object ExtractRecordValue(Byte[] buffer, int offset) => this.ExtractInt64(buffer, offset);

        public override Object ExtractBareValue(Byte[] buffer) => this.ExtractInt64(buffer, 0);

        public override LoadInstruction DefaultValueLoadInstruction() => new LoadInt64(0);
    }
}
