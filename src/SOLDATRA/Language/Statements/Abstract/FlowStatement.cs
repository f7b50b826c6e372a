using Common;
using SOLDATRA.Extensions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Diagnostics;
using SOLDATRA.QueryPlanning;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Queries.Sources;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Language.Relations.Abstract;
using SOLDATRA.Exceptions;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Language.DQL;
using SOLDATRA.Parser.Generate;

namespace SOLDATRA.Language.Statements.Abstract
{
	/// <summary>
	/// Data flow with no relational data rows.
	/// </summary>
	abstract class FlowStatement : Statement
	{
		/// <summary>
		/// Unlike DataStatement, it has no tables, conditions or query plan to resolve.
		/// </summary>
		protected FlowStatement()
			: base() { }
	}
}
