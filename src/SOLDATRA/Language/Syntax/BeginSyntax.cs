/*
 * Parses statements until END and validates each against the nearest resolution context on the
 * parser stack before adding it to a StatementList. StatusException passes through unchanged, and
 * other failures are wrapped in a ParserException.
 */
using System;
using System.Linq;

using SOLDATRA.Exceptions;
using SOLDATRA.Language.Statements;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Tokens;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Parser;

namespace SOLDATRA.Language.Syntax
{
	internal class BeginSyntax : ISQLSyntax
	{
		public object Parse(ISQLParserContext reader)
		{
			var sl = new StatementList();
			// First throws if the parser stack holds no resolution context.
			var nc = reader.StackElements.OfType<ISQLResolutionContext>().First();
			while (!reader.Match(typeof(END)))
			{
				IStatement st = reader.ParseStatement();
				try
				{
					sl.AddObject(nc.Validate(st));
				}
				catch (StatusException)
				{
					throw;
				}
				catch (Exception er)
				{
					throw new ParserException("E2049-50: SQL statement parsing error.", er);
				}
			}
			reader.Read();		// Read END
			return sl;
		}
	}
}
