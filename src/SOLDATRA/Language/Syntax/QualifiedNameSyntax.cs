/*
 * Parses dotted names. ParseQualifiedName gives an UnresolvedName of one or more identifiers.
 * ParseColumnReferenceOrFunctionCall decides between a single-name function call and a one- or
 * two-part column reference. ParseFunctionName maps a name onto FunctionIdentifier without regard
 * to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using SOLDATRA.Exceptions;
using SOLDATRA.Interfaces;
using SOLDATRA.Tokens;
using SOLDATRA.LogicalSchema;

using SOLDATRA.Language.Schemas;

using SOLDATRA.Language.Expressions;
using SOLDATRA.Language.Queries;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Language.Functions;

namespace SOLDATRA.Language.Syntax
{
    internal class QualifiedNameSyntax
    {
        public static UnresolvedName ParseQualifiedName(ISQLParserContext reader)
        {
            UnresolvedName result;
			List<string> parts = new List<string>();

            do
            {
                // Every part must be an identifier, so "a..b" or a trailing dot throws.
                if (reader.Match(typeof(Identifier)))
                {
                    parts.Add(reader.Current.Value);
                    reader.Read();
                }
                else
                {
                    throw new ParserSyntaxErrorException(reader.Location, "E2265-20: expected identifier for qualified-name.");
                }

            } while (reader.Read(typeof(Dot)));

            result = new UnresolvedName(parts);
            return result;
        }

        public static Bucket ParseColumnReferenceOrFunctionCall(ISQLParserContext reader)
        {
            Bucket result = null;

			List<Token> tokens;
            int nCase;

            nCase = 0;
            tokens = new List<Token>();

            do
            {
                // Aggregate names are accepted as parts too, which lets names like SUM be followed
                // by a bracket and parsed as function calls.
                if (!reader.Match<Identifier>() && !reader.Match<IAggregateFunctionName>())
                {
					throw new ParserUnexpectedTokenErrorException(reader);
                }
                tokens.Add(reader.Current);
                reader.Read();

                if (reader.Match(typeof(Dot)))
                {
                    // column.name or column.name(.. + .. +..)
                    reader.Read();
                }
                else if (reader.Match(typeof(BracketOpen)))
                {
                    // A bracket after one part starts a function call, while a bracket after a
                    // dotted name throws.
                    if (tokens.Count == 1)
                    {
                        result = ExpressionSyntax.ParseFunctionCall(tokens.Last(), reader);
                        break;
                    }
                    else
                    {
                        throw new ParserSyntaxErrorException(reader.Location, "E4202-09: function [" 
                            + tokens.ToSeparatorList(".") + "] is not supported.");
                    }
                }
                else
                {
                    break;
                }

            } while (true);

			if(result == null)
			{
				// After the reverse, "t.c" becomes [c, t], giving MemberExpression("t",
				// ColumnReference(c)); a third part throws.
				tokens.Reverse();

				foreach (Token token in tokens)
				{
					if (nCase == 0)
					{
						result = new ColumnReference(token);
						nCase = 1;
					}
					else if (nCase == 1)
					{
						result = new MemberExpression(token.Value, (ColumnReference)result);
						nCase = 2;
					}
					else
					{
						throw new ArgumentException("E2049-51: qualified name format not supported.");
					}
				}
			}

            return result;

        }


        public static FunctionIdentifier ParseFunctionName(string name)
        {
            // The comparison ignores case; when no member name matches, FirstOrDefault returns the
            // enum's zero value.
            return Enum.GetValues(typeof(FunctionIdentifier)).OfType<FunctionIdentifier>().Where(f=>string.Compare(f.ToString(),name,true) == 0).FirstOrDefault();
        }

    }
}
