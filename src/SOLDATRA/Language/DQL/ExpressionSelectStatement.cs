/*
 * A subquery used as a single scalar value: after validation it must have exactly one select
 * value, and it takes that value's data type as its own.
 */
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.DQL
{
    using Diagnostics;
    using System.Linq;
    
    sealed class ExpressionSelectStatement : SubQueryStatement
    {
        #region constructor
        
        public ExpressionSelectStatement(DataStatement parent)
            : base(parent)
        {
            SetIsExpression();
        }
        
        #endregion

        #region override
        
        public override void Validate(ISQLResolutionContext nc)
        {
            base.Validate(nc);

            RuntimeChecking.Check(1 == Values.Count);

            Bucket result = Values.First();

            SetDataType(result.GetDataType());
        }
        
        #endregion
    }
}
