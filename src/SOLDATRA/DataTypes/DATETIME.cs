using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes
{
    class DATETIME : NumericDataType
    {
        public override string CType => "DB_SI64";
        
        /// <summary>
        /// Reports a length specification, but SetMaximumLength below ignores any value.
        /// </summary>
        public override bool HasLengthSpecification => true;

        /// <summary>
        /// Ticks of 1601-01-01, from which the library counts a DATETIME in 100 ns steps.
        /// </summary>
        public const long EpochTicks = 504911232000000000;

        public DATETIME() : base(DataTypeIdentifier.DATETIME, 8)
        { }

        public override Type GetRuntimeType() => typeof(DateTime);

        public override object ExtractRecordValue(Byte[] buffer, int offset)
        {
            var ticks = ExtractInt64(buffer, offset);
            // Stored ticks are shifted by the epoch before building the DateTime, so a stored 0
            // maps to 1601-01-01.
            ticks += EpochTicks;
            return new DateTime(ticks);
        }

        public override object ExtractBareValue(Byte[] buffer)
        {
            return this.ExtractRecordValue(buffer, 0);
        }

        /// <summary>
        /// Accepts and discards a length, so a declaration like DATETIME(n) does not throw.
        /// </summary>
        public override void SetMaximumLength(Int32 maxlength)
        {
        }
    }

    /// <summary>
    /// Alias sharing DATETIME's storage and extraction.
    /// </summary>
    class DATETIME2 : DATETIME, IDataTypeAlias
    {
    }
}
