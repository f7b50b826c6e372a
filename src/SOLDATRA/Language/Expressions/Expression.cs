namespace SOLDATRA.Language.Expressions
{
    using System;
    using Common;
    using Extensions;
    using LogicalSchema;
    using Op.Stack;

    /// <summary>
    /// A chain of terms joined by addition-priority operators, such as a*b+c-d; every term must
    /// share one data type, and each operator becomes one binary operation on it.
    /// </summary>
    class Expression : BucketCollection, IGenerateCode
    {
        public Expression() : base()
        {
        }

        public Expression WithTerm(Operator op, Bucket term)
        {
            Add(term, op);
            return this;
        }

        protected override void ValidateCollectionItem(OperatorAndBucket entry)
        {
            Bucket result = entry.Bucket;
            if (_dt == null)
            {
                _dt = result.BucketDataType;
            }
            else if (_dt.TypeID != result.BucketDataType.TypeID)
            {
                throw new NotSupportedException(
                    "E2049-52: data-type mismatch for expression " + result.ToSQL().Quote() +
                    ", expected " + _dt.TypeName + " found " + result.BucketDataType.TypeName + ".");
            }
        }

        protected override void EmitCoercion(StatementContext context, Operator op, IDataType dt)
        {
            context.Emit(new BinaryOperation(op, dt));
        }
    }
}
