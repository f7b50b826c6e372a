/*
 * Predicate applying one operator to one operand: Validate may replace the operand, Emit pushes
 * the operand and then the operator typed by the operand's data type, and the text form puts IS
 * NULL after the operand but any other operator before it.
 */
using SOLDATRA.Extensions;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Relations.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.LogicalSchema.Operators;
using UnaryOpStack = SOLDATRA.Op.Stack.UnaryOperation;

namespace SOLDATRA.Language.Relations
{
    internal class UnaryRelation :
                    Relation
    {
        public Operator
          Operator { get; }

        public Bucket
          Argument { get; private set; }

        public UnaryRelation(Bucket argument, Operator op)
        {
            this.Argument = argument;
            this.Operator = op;
        }

        protected override bool GetIsConstant() => this.Argument.IsConstant;

        public override void Validate(ISQLResolutionContext nc)
        {
            this.Argument = nc.ValidateBucket(Argument);
        }

        public override void AllocateVariables(StatementContext context)
        {
            this.Argument.AllocateVariables(context);
        }

        public override void Emit(StatementContext context)
        {
            context.Emit(Argument);
            context.Emit(new UnaryOpStack(Operator, Argument.GetDataType()));
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            // IS NULL is the one postfix form; every other operator is written as its reparseable
            // text, a space, then the argument.
            if (Operator is IsNullOperator)
            {
                sb.Write(Argument);
                sb.Append(" IS NULL");
            }
            else
            {
                sb.Append(Operator.GetReparseableString() + " ");
                sb.Write(Argument);
            }
        }
    }
}
