using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Load;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes
{
    class FLOAT : NumericDataType
    {
        public override string CType => "double";

        public FLOAT() 
            : base(DataTypeIdentifier.FLOAT, 8)
        { 
        }

        public override Type GetRuntimeType() => typeof(Double);

        public override Object ExtractRecordValue(Byte[] buffer, Int32 offset)
        {
            return BitConverter.ToDouble(buffer, offset);
        }

        public override Object ExtractBareValue(Byte[] buffer)
        {
            return this.ExtractRecordValue(buffer, 0);
        }

        /// <summary>
        /// Order matters here. FloatOperator is tested before the NumericOperator refusal, so FLOAT
        /// does not take NumericDataType's blanket acceptance of numeric operators. Any other
        /// operator reaches the base, which logs it and refuses it.
        /// </summary>
        public override bool SupportsOperator(IOperator op)
        {
            if (op is FloatOperator)
                return true;

            if (op is NumericOperator)
                return false;

            return base.SupportsOperator(op);
        }
    }
}
