/*
 * Describes the 4-byte signed integer. Record and bare values are assembled from four
 * little-endian bytes by ExtractInt32, the C type is DB_SI32, and defaults load an Int32 zero.
 * AutomaticTypeConversion may widen it to BIGINT.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Load;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes
{
    class INT : NumericDataType
    {
        public override string CType => "DB_SI32";

        public INT() 
            : base(DataTypeIdentifier.INT, 4)
        { 
        }

        public override Type GetRuntimeType() => typeof(int);

        public override Object ExtractRecordValue(Byte[] buffer, Int32 offset) => this.ExtractInt32(buffer, offset);
        
        public override Object ExtractBareValue(byte[] buffer) => this.ExtractInt32(buffer, 0);

        public override LoadInstruction DefaultValueLoadInstruction() => new LoadInt32(0);
    }
}
