/*
 * An arithmetic term held as a BucketCollection of operand and operator pairs. During validation,
 * every operand must have the same data-type ID as the first one. Coercion between operands is
 * emitted as a BinaryOperation.
 */
namespace SOLDATRA.Language.Expressions
{
    using System;
    using Op.Stack;
    using LogicalSchema;
    using Common;
	using Extensions;
    
    class Term : BucketCollection, IGenerateCode
    {
        #region constructor

        public Term()
            : base()
        {
        }

        // start with an initial factor
        public Term(Bucket factor) 
            : this()
        {
            Add(factor);
        }

        #endregion

        #region fluent style

        /// <summary>
        /// Returns the same instance so calls can be chained. The operator defaults to null.
        /// </summary>
        public Term WithFactor(Bucket bucket, Operator op = null)
        {
            Add(bucket, op);

            return this;
        }

        #endregion

        #region override

        // all results must agree in data-type because if 
        // the same operator would appear between terms [a+b-c]
        //
        protected override void ValidateCollectionItem(OperatorAndBucket entry)
        {
            // The first operand fixes _dt, and each later operand is compared with it by TypeID.
            // For example, an integer followed by an integer passes, while an integer followed by
            // a string throws E2049-49.
            Bucket result = entry.Bucket;

            if (_dt == null)
            {
                _dt = result.BucketDataType;
            }
            else if (_dt.TypeID != result.BucketDataType.TypeID)
            {
                throw new NotSupportedException(
                    "E2049-49: data-type mismatch for term " + 
                    result.ToSQL().Quote() + 
                    ", expected " +
                    _dt.TypeName + " found " +
                    result.BucketDataType.TypeName +
                    "."
                    );
            }
        }

        /// <summary>
        /// Emits a BinaryOperation carrying the operator and the given data type.
        /// </summary>
        protected override void EmitCoercion(StatementContext context, Operator op, IDataType dt)
        {
            context.Emit(new BinaryOperation(op, dt));
        }

        #endregion
    }
}
