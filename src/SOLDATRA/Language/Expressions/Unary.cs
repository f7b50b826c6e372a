/*
 * Applies one operator to one argument expression. The result type is the argument's, the SQL
 * renders as operator, space, argument, and code is emitted by loading the argument and then
 * applying the operation.
 */
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Expressions
{
	using LogicalSchema;
	using Op.Stack;
	using System.Linq;
    using Extensions;
    
    class Unary : Bucket, IGenerateCode
    {
        #region constructor

        public Unary(Bucket arg, Operator op)
        {
            Argument = arg;
            Op = op;
        }
	
        #endregion
	
        #region properties

        public Bucket Argument { get; private set; }

        public Operator Op { get; private set; }

        #endregion

        #region override

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append(Op.GetReparseableString());
            sb.Append(" ");
            Argument.GetReparseableString(sb);
        }

        public override IDataType GetDataType()
        {
            return Argument.GetDataType();
        }

        /// <summary>
        /// The argument is replaced by its validated result, and a non-Bucket result throws
        /// E4204-10.
        /// </summary>
        public override void Validate(ISQLResolutionContext nc)
        {
            base.Validate(nc);
            Argument = nc.ValidateBucket(Argument);
        }

        /// <summary>
        /// The argument's variables are allocated before the base class's.
        /// </summary>
        public override void AllocateVariables(StatementContext context)
        {
            Argument.AllocateVariables(context);
            base.AllocateVariables(context);
        }

        /// <summary>
        /// The order is required because the operation acts on the value already loaded. It uses
        /// the argument's BucketDataType.
        /// </summary>
        public void Emit(StatementContext context)
        {
            // load the data onto the stack..
            context.Emit(Argument);

            // ... then apply the operation
            context.Emit(new UnaryOperation(Op, Argument.BucketDataType));
        }
        
        #endregion
    }
}
