/*
 * A sealed DataQueryStatement with no members of its own, so all of its behaviour comes from the
 * base class.
 */
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.DQL
{
    using Diagnostics;
	using Exceptions;
    using Expressions;
    using Extensions;
    
    sealed class SelectStatement : DataQueryStatement
    {
        #region constructor
        
        public SelectStatement()
        {
        }
	
        #endregion
    }
}
