/*
 * A subquery statement that marks itself as quantified when it is constructed.
 */
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Statements.Abstract;

namespace SOLDATRA.Language.DQL
{
    sealed class QuantifiedSelectStatement : SubQueryStatement
    {
        public QuantifiedSelectStatement(DataStatement parent)
            : base(parent)
        {
            SetQuantified();
        }
    }
}
