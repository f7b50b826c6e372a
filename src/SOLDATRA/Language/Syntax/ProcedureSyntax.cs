/*
 * Base parser for a procedure definition after its CREATE keyword: it reads an object number, a
 * qualified name, optional comma-separated parameters, AS, and one body statement. The procedure
 * takes its resolution context from the first ISQLResolutionContext on the parser stack, and First
 * throws if none is there. Its source text is cut from the statement start to the position after
 * the body, and OnProcedureCreated then lets subclasses act on the finished procedure.
 */
using System.Linq;

using Common;
using SOLDATRA.Tokens;

using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Schemas;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Procedures;
using SOLDATRA.Language.ParserStates;

using SOLDATRA.Language.DQL;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Relations;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Language.Statements;
using SOLDATRA.Language.Statements.Flow;
using SOLDATRA.Language.Statements.Diagnostics;

namespace SOLDATRA.Language.Syntax
{
	/// <summary>
	/// Starts after CREATE PROC[EDURE]/FUNC[TION] keyword. 
	/// </summary>
	internal abstract class ProcedureSyntax : ISQLSyntax
	{
		public object Parse(ISQLParserContext reader)
		{
			int id;
			IQualifiedName qname;
			Language.Abstract.ISQLResolutionContext context;

			id = reader.ParseSchemaObjectNumber();
			qname = reader.ParseQualifiedName();

			context = reader.StackElements.OfType<Language.Abstract.ISQLResolutionContext>().First();
			
			

			IStatement body;
			Parameter newparam;

			
			Procedure result = new StoredProcedure(context, qname, id);
			result.StartPosition = reader.StatementStart.Location;

			// An immediate AS gives zero parameters; otherwise parameters are read until one is
			// not followed by a comma.
			while (!reader.Match(typeof(AS)))
			{
				newparam = ParseParameter(reader);
				result.AddParameter(newparam);

				// exit condition
				if (reader.Current is Comma)
				{
					reader.Read();
				}
				else
				{
					break;
				}
			}

			reader.ReadExpect<AS>();

			try
			{
				// ProcedureElement stays on the stack only while the body is parsed and is popped
				// even if parsing throws.
				reader.Push(new ProcedureElement(), result);

				body = reader.ParseStatement();
				result.AddStatement(body);
			}
			finally
			{
				reader.Pop();
			}

			// EndPosition is taken after the body is parsed, so SQLText spans the whole
			// definition.
			result.EndPosition = reader.Location;
			result.SQLText = reader.GetText(result.StartPosition, result.EndPosition);
			OnProcedureCreated(result);

			return result;
		}

		protected virtual void OnProcedureCreated(Procedure procedure)
		{
		}

		private Parameter ParseParameter(ISQLParserContext reader)
		{
			IDataType datatype;
			Parameter result;
			Token first;

			// A parameter has the form "@name type [= default]", where the default is any
			// expression.
			first = reader.ReadExpect<VariableOrParameter>();

			datatype = DataTypeSyntax.Parse(reader);
			result = new Parameter(first.Value, datatype);

			// default value
			if (reader.Read<Equality>())
			{
				result.DefaultValue = reader.ParseExpression();
			}

			return result;
		}
	}
}
