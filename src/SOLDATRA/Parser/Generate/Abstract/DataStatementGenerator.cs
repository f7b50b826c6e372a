using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Language.Datasources;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Language.Schema;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Op;
using SOLDATRA.Op.Aggregation;
using SOLDATRA.Op.Cursor;
using SOLDATRA.Op.Internal;
using SOLDATRA.Op.Load;
using SOLDATRA.Op.Output;
using SOLDATRA.Op.Runtime;
using SOLDATRA.Op.Schema;
using SOLDATRA.Op.Select;
using SOLDATRA.Op.Spooler;
using SOLDATRA.Op.Stream;
using SOLDATRA.Op.Variables;
using SOLDATRA.Tokens;
using SOLDATRA.LogicalSchema;
using SOLDATRA.LogicalSchema.Builder;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.QueryPlanning;
using SOLDATRA.QueryPlanning.Plans;
using SOLDATRA.QueryPlanning.Plans.Invokers;
using SOLDATRA.QueryPlanning.Plans.Recursive;
using SOLDATRA.QueryPlanning.Plans.Relational;
using SOLDATRA.QueryPlanning.Plans.Relational.Joins;
using SOLDATRA.QueryPlanning.Plans.Relational.Reductions;
using SOLDATRA.QueryPlanning.Plans.Workflow;


namespace SOLDATRA.Parser.Generate.Abstract
{
	/// <summary>
	/// Base for data statements. It adds nothing beyond requiring a DataStatement.
	/// </summary>
	internal abstract class DataStatementGenerator : IterationGenerator, IStatementGenerator
	{
		public DataStatementGenerator(StatementContext context, DataStatement statement)
			: base(context, statement)
		{
		}
		
	}
}
