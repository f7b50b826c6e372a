/*
 * Base for numeric types. It accepts every NumericOperator and passes any other operator to
 * DataType, which logs a debug line and refuses it.
 */
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes.Abstract
{
    /// <summary>
    /// Standard base class descriptor for numeric datatypes.
    /// </summary>
    public abstract class NumericDataType : DataType
    {
        public NumericDataType(DataTypeIdentifier dbtypeid, Int32 fplength)
            : base(dbtypeid, fplength)
        {}

        public override bool SupportsOperator(IOperator op)
        {
            if (op is NumericOperator)
                return true;

            return base.SupportsOperator(op);
        }
    }
}
