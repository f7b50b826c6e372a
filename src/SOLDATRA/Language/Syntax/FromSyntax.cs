/*
 * Parses a FROM clause into a tree of table sources. ParseTable reads one aliased table and skips
 * any bracketed table hints. ParseJoin then recognises one join at a time, and Parse folds the
 * joins to the left, so "A JOIN B ON c1 LEFT JOIN C ON c2" gives Joined(Joined(A, B), C).
 */
using SOLDATRA.Tokens;
using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.LogicalSchema;
using SOLDATRA.LogicalSchema.Operators;

using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Queries.Sources;
using SOLDATRA.Language.Queries.Aggregates;
using SOLDATRA.Language.Schemas;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.Statements;

namespace SOLDATRA.Language.Syntax
{
	internal class FromSyntax
	{
		public static ITableSource Parse(ISQLParserContext reader)
		{
            ITableSource table = ParseTable(reader);

			do
			{
				// ParseJoin returns null when no join keyword or comma follows, which ends the
				// chain.
				var join = ParseJoin(table, reader);
				if (join == null)
					break;
				table = join;

			} while (true);
			return table;
		}

		private static ITableSource ParseTable(ISQLParserContext reader)
		{
			ITableAlias alias;
			bool hintsOnLocation = false;

            alias = reader.ParseTableAlias();

			// Hints may come after WITH or directly after the alias in brackets; their contents
			// are skipped and not stored.
			if (reader.Current is WITH)
			{
				hintsOnLocation = true;
				reader.Read();
			}
			else if (reader.Current is BracketOpen)
			{
				hintsOnLocation = true;
			}
			if (hintsOnLocation)
			{
				reader.ReadBracketOpen();
				int depth = 0;
				// Depth counts nested brackets, so for "(a(b), c)" the loop passes the inner pair
				// and stops at the outer closing bracket.
				while (depth > 0 || !reader.Match<BracketClose>())
				{
					if (reader.Current is BracketOpen)
						depth++;
					else if (reader.Current is BracketClose)
						depth--;
					reader.Read();
				}
				reader.ReadBracketClose();
			}
			return new SingleTableSource(alias);
		}

		private static ITableSource ParseJoin(ITableSource leftside, ISQLParserContext reader)
		{
			// State 1 reads the join keyword, state 2 allows OUTER after LEFT or RIGHT, state 5
			// requires JOIN, state 6 parses the right table and condition, and state 0 ends the
			// loop.
			int state = 1;
			JoinType jointype = JoinType.Inner;
			ITableSource result = null;

			while (state > 0)
			{
				switch (state)
				{
					case 1:
						if (reader.Read<INNER>())
						{
							state = 5;
						}
						else if (reader.Read<LEFT>())
						{
							jointype = JoinType.Left;
							state = 2;
						}
						else if (reader.Read<RIGHT>())
						{
							jointype = JoinType.Right;
							state = 2;
						}
						else if (reader.Read<JOIN>())
						{
							state = 6;
						}
						else if (reader.Read<Comma>())
						{
							// A comma is a cross join, which goes straight to state 6 and takes no
							// ON condition.
							jointype = JoinType.Cross;
							state = 6;
						}
						else
						{
							state = 0;
						}
						break;
					case 2:
						reader.Read<OUTER>();
						state = 5;
						break;
					case 5:
						reader.ReadExpect<JOIN>();
						state = 6;
						break;
					case 6:
						{
							var rightside = ParseTable(reader);

							Bucket condition = null;
							if (jointype != JoinType.Cross)
							{
								reader.ReadExpect<ON>();
								condition = reader.ParseCondition();
							}

							result = new JoinedTableSource(leftside, rightside, jointype, condition);
						}
						state = 0;
						break;
				}
			}

			return result;
		}
	}
}
