/*
 * Placeholder for a type not yet known. It needs no memory and serializes as BasicLimit.
 * AutomaticTypeConversion converts it toward the type of the other operand.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes
{
    public class UndefinedDataType : DataType
    {
        public override DataTypeIdentifier SerializeAsTypeID => DataTypeIdentifier.BasicLimit;

        public UndefinedDataType()
            : base(DataTypeIdentifier.Undefined, 0)
        {
        }

        public override Type GetRuntimeType() => typeof(Object);

        public override int GetMemorySpaceRequired() => 0;
    }
}
