/*
 * Pairs a target column with a value expression and serves as the item type for INSERT bindings
 * and UPDATE SET entries. The column is either given already resolved or kept as an unresolved
 * name until Validate looks it up through the context. The binding's data type is the value's, and
 * code generation emits only the value.
 */
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.DML
{
	using LogicalSchema;
    using Expressions;
    using Op.Stack;
    using Exceptions;
    using Extensions;

    class ColumnValueBinding : Bucket, ISQLResolutionElement, IGenerateCode
    {
        #region constructor

        /// <summary>
        /// A resolved IColumnDefinition is stored directly. Any other argument is kept as a name
        /// for Validate to resolve later.
        /// </summary>
        public ColumnValueBinding(object argument, Bucket value)
        {
            IColumnDefinition cdef = argument as IColumnDefinition;
            if (cdef != null)
                Column = cdef;
            else
                ColumnName = argument;
            Value = value;
        }
	
        #endregion
	
        #region properties

        public IColumnDefinition Column { get; private set; }

        // you can either store this, or you can 
        // store the resolved IColumnDefinition
        private object ColumnName { get; set; }

        public Bucket Value { get; set; }

        #endregion
	
        #region override

        public override IDataType GetDataType()
        {
            return Value?.GetDataType();
        }

        /// <summary>
        /// Writes "column = value" when both exist, or whichever one is present. For example,
        /// column a with value 1 renders as "a = 1".
        /// </summary>
        public override void GetReparseableString(IRewriteContext sb)
        {
            if (Column != null && Value != null)
            {
                sb.Write(Column);
                sb.Append(" = ");
                sb.Write(Value);
            }
            else if (Column != null)
            {
                sb.Write(Column);
            }
            else if (Value != null)
            {
                sb.Write(Value);
            }
        }

        /// <summary>
        /// An already-resolved column is kept. Otherwise the name is resolved through the context's
        /// column lookup, which throws NotSupportedException if the context cannot resolve columns.
        /// A null Value makes ValidateBucket throw E4204-10.
        /// </summary>
        public override void Validate(ISQLResolutionContext nc)
        {
            Column = Column ?? nc.GetColumnDefinition(ColumnName);
            if( Column == null )
                throw new ParserException("E5015-13: column [" + ColumnName + "] unresolved.");

            Value = nc.ValidateBucket(Value);
        }

        /// <summary>
        /// Only the value is pushed. The column is not emitted by this method.
        /// </summary>
        public void Emit(StatementContext context)
        {
            context.Emit(Value);
        }
        
        #endregion
    }
}
