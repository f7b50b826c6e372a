/*
 * Abstract generator for data statements that adds no members of its own to IterationGenerator. It
 * passes the context and statement to the base constructor and declares IStatementGenerator, so
 * the generating work is done by the base class and the subclasses.
 */
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Op;
using SOLDATRA.Op.Cursor;
using SOLDATRA.Op.Load;
using SOLDATRA.Op.Schema;
using SOLDATRA.Op.Spooler;
using SOLDATRA.Op.Variables;
using SOLDATRA.Tokens;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.QueryPlanning;
using SOLDATRA.QueryPlanning.Plans;


namespace SOLDATRA.Parser.Generate.Abstract
{
	internal abstract class DataStatementGenerator : IterationGenerator, IStatementGenerator
	{
		public DataStatementGenerator(StatementContext context, DataStatement statement)
			: base(context, statement)
		{
		}
		
	}
}
