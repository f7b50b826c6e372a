/*
 * A Bucket that refers to a Variable inside an expression. Its constness and data type come from
 * the variable, so it is constant whenever the variable is, and it rewrites as the variable's
 * name.
 */
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Procedures
{
    internal class VariableReference : Bucket, IQueryConstant
    {
        public Variable Variable { get; }

        public VariableReference(Variable argument)
        {
            Variable = argument;
        }

        public override string ToString()
        {
            return Variable.Name;
        }

        protected override bool GetIsConstant()
        {
            return Variable.IsConstant;
        }

        public override IDataType GetDataType()
        {
            return Variable.GetDataType();
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append(Variable.Name);
        }
    }
}
