/*
 * Describes a boolean stored in 4 bytes as a C int. It is not comparable and keeps DataType's
 * extraction methods.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes
{
    public class BIT : DataType
    {
        public override bool IsComparable => false;
        public override string CType => "int";

        public BIT()
            : base(DataTypeIdentifier.BIT, 4)
        {
        }

        public override Type GetRuntimeType() => typeof(bool);
    }
}
