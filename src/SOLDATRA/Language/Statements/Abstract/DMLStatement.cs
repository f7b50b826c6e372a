/*
 * Abstract base for data manipulation statements, adding only a protected constructor to the data
 * statement behavior.
 */
using SOLDATRA.Exceptions;
using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
using SOLDATRA.Factory;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Queries.Sources;

namespace SOLDATRA.Language.Statements.Abstract
{
	abstract class DMLStatement : DataStatement
	{
		protected DMLStatement()
			: base ()
		{
		}
	}
}
