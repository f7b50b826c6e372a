using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes.Abstract
{
    /// <summary>
    /// Identifies a data type that represents a non-scalar value.
    /// </summary>
    public abstract class ArrayDataType : DataType
    {
        /// <summary>
        /// Array types always need a length, capped at 1024.
        /// </summary>
        public override bool HasLengthSpecification => true;

        public override bool RequiresLengthSpecification => true;

        public override int MaximumAllowableLength => 1024;

        public ArrayDataType(DataTypeIdentifier dbtypeid, Int32 fixedlength) 
            : base(dbtypeid, fixedlength)
        {}
    }
}
