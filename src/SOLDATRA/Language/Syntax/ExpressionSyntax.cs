/*
 * Recursive-descent parser for scalar expressions and boolean conditions, built in precedence
 * layers. Parse handles additive operators over ParseTerm, ParseTerm handles multiplicative
 * operators over ParseFactor, and ParseFactor reads a single operand: a literal, name, call,
 * aggregate, CASE, bracket, subquery or unary operator. ParseCondition handles OR over
 * ParseANDCondition, which handles AND over ParseRelation, so AND binds tighter than OR. Every
 * method reads tokens from the shared ISQLParserContext, and subquery parsing pushes and pops
 * parser states on that context.
 */
using System;
using System.Linq;
using Common;
using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.Interfaces;

using SOLDATRA.Tokens;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.LogicalSchema.Operators;

using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Schemas;
using SOLDATRA.Language.DML;
using SOLDATRA.Language.DQL;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Language.Relations;
using SOLDATRA.Language.Relations.Abstract;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.Queries.Aggregates;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Language.Procedures;
using SOLDATRA.Language.Functions;
using SOLDATRA.Language.ParserStates;

namespace SOLDATRA.Language.Syntax
{
	/// <summary>
	/// Static entry points that turn the token stream at the reader's current position into Bucket
	/// trees for expressions and conditions.
	/// </summary>
	internal class ExpressionSyntax
	{
		/// <summary>
		/// Parses a sum-level expression as terms joined by addition-priority operators; when only
		/// one term is present, that term is returned unwrapped.
		/// </summary>
		public static Bucket Parse(ISQLParserContext reader)
		{
			Bucket term;
			Bucket result = null;
			// Holds the operator read after the previous term, which is applied to the next term;
			// the first term never uses it.
			Operator aoperator = new IdentityOperator();

			do
			{
				// For example, "a - b * c" yields a, then after the minus it yields a Term made of
				// b and c.
				term = ParseTerm(reader);

				if (result == null)
				{
					result = term;
				}
				else
				{
					// An Expression result is extended in place; any other bucket is first wrapped
					// as the identity-operator first term of a new Expression.
					if (result is Expression expression)
					{
						expression.WithTerm(aoperator, term);
					}
					else
					{
						result = new Expression().WithTerm(new IdentityOperator(), result).WithTerm(aoperator, term);
					}
				}



				// Only addition-priority operators continue the loop; any other token ends the
				// expression and stays unread for the caller.
				if (reader.Current is IArithmeticOperator srqop &&
					srqop.Priority == OperatorPriority.Addition)
				{
					aoperator = srqop.Op;
					reader.Read();
				}
				else
				{
					break;
				}

			} while (true);
			return result;
		}


		/// <summary>
		/// Parses OR-level conditions over AND groups, so "a OR b AND c" gives AnyCondition[a,
		/// AllCondition[b, c]].
		/// </summary>
		public static Bucket ParseCondition(ISQLParserContext reader)
		{
			Bucket condition;
			Bucket result = null;
			do
			{
				condition = ParseANDCondition(reader);

				// Both branches merge the same way; the only difference is that the OR token was
				// consumed, so the loop parses another AND group.
				if (reader.Read(typeof(OR)))
				{
					result = CreateCondition(result, condition, new LogicalOROperator());
				}
				else
				{
					result = CreateCondition(result, condition, new LogicalOROperator());
					break;
				}

			} while (true);

			return result;
		}

		/// <summary>
		/// Parses "name(args)" for built-in functions; the name is matched case-insensitively
		/// against FunctionIdentifier, and an Undefined match is rejected before any bracket is
		/// read.
		/// </summary>
		public static Bucket ParseFunctionCall(Token identifier, ISQLParserContext reader)
		{
			FunctionCall result;
			ValueList parameters = null;

			FunctionIdentifier functionid = Language.Syntax.QualifiedNameSyntax.ParseFunctionName(identifier.Value);
			if(functionid == FunctionIdentifier.Undefined)
			{
				throw new Exceptions.UndefinedFunctionNameException(identifier.Value);
			}
					
			reader.ReadBracketOpen();

			// CONVERT takes a data type as its first argument, so that type is parsed as a
			// DataTypeReference and a comma is required before the remaining values.
			if (functionid == FunctionIdentifier.CONVERT)
			{
				var dataReference = new DataTypeReference(DataTypeSyntax.Parse(reader));
				parameters = new ValueList(new[] {dataReference});
				reader.ReadExpect<Comma>();
			}

			parameters = new ValueListSyntax(true).Parse(parameters, reader);
			result = FunctionCallFactory.CreateFunctionCall(functionid, parameters);

			reader.ReadBracketClose();

			return result;
		}

		/// <summary>
		/// Parses a product-level term as factors joined by multiplication-priority operators,
		/// mirroring Parse one precedence level higher.
		/// </summary>
		private static Bucket ParseTerm(ISQLParserContext reader)
		{
			Bucket result = null;
			Operator aoperator = new IdentityOperator();

			Bucket factor;
			do
			{
				factor = ParseFactor(reader);

				if (result == null)
				{
					result = factor;
				}
				else
				{
					if (result is Term term)
					{
						term.Add(factor, aoperator);
					}
					else
					{
						// The first factor is added with a null operator, and later factors carry
						// the operator read before them.
						result = new Term().WithFactor(result, null).WithFactor(factor, aoperator);
					}
				}

				if (reader.Current is IArithmeticOperator aop &&
					aop.Priority == OperatorPriority.Multiplication)
				{
					aoperator = aop.Op;
					reader.Read();
				}
				else
				{
					break;
				}

			} while (true);

			return result;
		}
		/// <summary>
		/// Chooses the factor kind from the current token. Match only inspects the token and leaves
		/// parsing to the callee, while Read&lt;T&gt; consumes the token when it matches.
		/// </summary>
		private static Bucket ParseFactor(ISQLParserContext reader)
		{
			Bucket factor;

			if (reader.Match<Identifier>())
			{
				// Handling three different cases: 
				// (a) column reference
				// (b) system function call, that is a built in function like YEAR, UPPER, etc.
				// (c) user defined function call
				factor = QualifiedNameSyntax.ParseColumnReferenceOrFunctionCall(reader);
			}
			else if (reader.Match<VariableOrParameter>())
			{
				factor = reader.ParseVariableReference();
			}
			else if (reader.Match<QuotedString>())
			{
				factor = Language.Syntax.ConstantSyntax.Parse(reader);
			}
			else if (reader.Match<Number>())
			{
				factor = Language.Syntax.ConstantSyntax.Parse(reader);
			}
			else if (reader.Match<Tokens.BinaryValue>())
			{
				factor = Language.Syntax.ConstantSyntax.Parse(reader);
			}
			else if (reader.Current is BuiltInVariable bivar)
			{
				// The built-in variable token is consumed here and becomes a call object with no
				// argument list.
				reader.Read();
				factor = FunctionCallFactory.CreateBuiltInVariableCall(bivar);
			}
			else if (reader.Read<NULL>())
			{
				factor = new Null();
			}
			else if (reader.Read<EXISTS>())
			{
				// EXISTS must be followed by a bracketed SELECT, which is parsed under an
				// ExistsSubQuery parser state.
				factor = new ExistsRelation(ParseSubQuery(reader, new ExistsSubQuery()));
			}
			else if (reader.Read<NOT>())
			{
				// NOT applies to a whole relation rather than a factor, so "NOT a = b" negates the
				// comparison.
				factor = new Relations.UnaryRelation(ParseRelation(reader), new LogicalNOTOperator());
			}
			else if (reader.Read<BitwiseNOT>())
			{
				factor = new Unary(ParseFactor(reader), new BitwiseNOTOperator());
			}
			else if (reader.Read<COUNT>())
			{
				// COUNT is checked before the general aggregate branch because only COUNT(*) is
				// accepted for it.
				factor = ParseCount(reader);
			}
			else if(reader.Match<IAggregateFunctionName>())
			{
				factor = ParseAggregateFunction(reader);
			}
			else if (reader.Match<BracketOpen>())
			{
				factor = ParseBracketedExpression(reader);
			}
			else if (reader.Match<CASE>())
			{
				factor = ParseCase(reader);
			}
			else if (reader.Read<Minus>())
			{
				// Unary minus recurses into ParseFactor, so "--x" nests two negations and binds
				// tighter than any binary operator.
				factor = new Unary(ParseFactor(reader), new ArithmeticNegationOperator());
			}
			else
			{
				throw new Exceptions.ParserSyntaxErrorException(reader.Location, "E2138-08: expression syntax error near " +
					reader.Current.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
			}

            return factor;

		}

		/// <summary>
		/// A bracket holds either a scalar subquery when SELECT follows it, or an expression that
		/// stays wrapped so the grouping survives in the tree.
		/// </summary>
		private static Bucket ParseBracketedExpression(ISQLParserContext reader)
		{
			reader.ReadBracketOpen();

			Bucket bracketed;

			if (reader.Read<SELECT>())
			{
				bracketed = ParseBracketedSubQuery(reader);
			}
			else
			{
				bracketed = reader.ParseExpression();
				bracketed = new BracketedExpression(bracketed);
			}

			reader.ReadBracketClose();

			return bracketed;
		}

		/// <summary>
		///  Start after SELECT keyword.
		/// </summary>
		private static SubQueryExpression ParseBracketedSubQuery(ISQLParserContext reader)
		{
			// Parses the SELECT; a scalar subquery is rejected unless it yields exactly one value,
			// for example "(SELECT a, b ...)" fails.
			DataQueryStatement query = SelectSyntax.Parse(reader, false, true);

			if(query.Values.Count != 1)
			{
				throw new ParserStatusException(reader, DB_STATUS.E_QUERY_INCOMPATIBLE, 
					"E4202-11: subquery must have exactly one result value.");
			}

			var result = new SubQueryExpression(query);
			return result;
		}

		private static Bucket ParseCase(ISQLParserContext reader)
		{
			// The CASE token is consumed here, since ParseFactor only matched it.
			reader.Read(typeof(CASE));
			var caseWhen = reader.Read(typeof(WHEN));
			if(caseWhen)
			{
				// Searched CASE
				SearchedCaseExpression result = new SearchedCaseExpression();

				// [CASE] WHEN
				do
				{
					var condition = reader.ParseCondition();
					reader.ReadExpect<THEN>();
					// Each THEN result is a full sum-level expression; the loop ends at the first
					// token that is not another WHEN, after an optional ELSE and a required END.
					result.AddAlternative(condition, Parse(reader));

					if (!reader.Read(typeof(WHEN)))
					{
						if (reader.Read(typeof(ELSE)))
							result.AddDefault(Parse(reader));
						reader.ReadExpect<END>();
						break;
					}
				} while (true);

				return result;
			}
			else
			{
				// Simple CASE
				throw new NotImplementedException("R4205-13: simple CASE is not implemented.");
			}
		}

		/// <summary>
		/// Parses a bracketed SELECT with substate pushed on the parser stack, and substate is
		/// popped in finally so a syntax error does not leave it on the stack.
		/// </summary>
		private static DataQueryStatement ParseSubQuery(ISQLParserContext reader,SubQuery substate, bool quantified = true)
		{
			reader.ReadBracketOpen();
			reader.ReadExpect<SELECT>();
			DataQueryStatement query;

			try
			{
				reader.Push(substate, null);
				query = SelectSyntax.Parse(reader, quantified, false);
			}
			finally
			{
				reader.Pop();
			}

			reader.ReadBracketClose();
			return query;
		}


		/// <summary>
		///  Start with token past COUNT.
		/// </summary>
		private static Bucket ParseCount(ISQLParserContext reader)
		{
			// Only the form COUNT(*) is accepted; any other argument throws before the closing
			// bracket is read.
			reader.ReadBracketOpen(); // (
			if (!reader.Read(typeof(Multiply)))
			{
				throw new Exception("E4199-28: expected '*' for COUNT subquery.");
			}
			reader.ReadBracketClose(); // )

			var result = new CountFunction();

			return result;
		}

		/// <summary>
		/// Builds an aggregate such as "name(expr)" from the token's AggregateType, which must be
		/// an AggregateFunction with a public parameterless constructor or the cast or creation
		/// throws.
		/// </summary>
		private static Bucket ParseAggregateFunction(ISQLParserContext reader)
		{
			Token token = reader.Current as Token;
			if (!(token is IAggregateFunctionName naggre))
			{
				throw new ParserException("E2468-23: SQL expected aggregate function, got [" +
					reader.Current + "].");
			}

			reader.Read();

			var result = (AggregateFunction)Activator.CreateInstance(naggre.AggregateType);
			result.Name = token.Value;

			reader.ReadBracketOpen();
			result.Argument = reader.ParseExpression();
			reader.ReadBracketClose();

			return result;
		}




		// --------------------------------------------------
		// CONDITION
		// --------------------------------------------------

		// AND precedence higher than OR, having priority while parsing
		
		private static Bucket ParseANDCondition(ISQLParserContext reader, int level = 0)
		{
			// Collects relations joined by AND and merges them through CreateCondition; it stops
			// at the first relation without a following AND.
			Bucket relation;
			Bucket result = null;
			do
			{
				relation = ParseRelation(reader);

				if (reader.Read<AND>())
				{
					result = CreateCondition(result, relation, new LogicalANDOperator());
				}
				else
				{
					result = CreateCondition(result, relation, new LogicalANDOperator());
					break;
				}

			} while (true);

			return result;
		}

		/// <summary>
		/// Merges right into left under a logical operator. A null left, as on the first pass of a
		/// loop, returns right alone.
		/// </summary>
		private static Bucket CreateCondition(Bucket left, Bucket right, Operator op)
		{
			RuntimeChecking.Check(right != null);
			RuntimeChecking.Check(op is LogicalOperator);
			RuntimeChecking.Check(op is BinaryOperator);

			Bucket result;

			if (left == null)
			{
				// create condition one operand
				result = right;
			}
			else if (left is Condition condition && condition.Operator == op)
			{
				// operator is the same like the condition, no need to create new level
				condition.AddRelation(right);
				// The right relation has been appended to the existing condition, so the same
				// object is returned instead of a new nested level.
				result = left;
			}
			else
			{
				// create condition from operator
				if (op is LogicalANDOperator)
				{
					// A mismatched or non-condition left side becomes the first member of a new
					// two-member condition, for example "a AND b" gives AllCondition[a, b].
					result = new AllCondition(new[] { left, right });
				}
				else if (op is LogicalOROperator)
				{
					result = new AnyCondition(new[] { left, right });
				}
				else
				{
					throw new ParserException("E4211-01: expected logical operator, found " + op + ".");
				}
			}

			return result;
		}

		/// <summary>
		/// Reads from the opening bracket to its closing bracket, looks at the token after it and
		/// puts every token read back: an arithmetic or relation operator, IS, IN, LIKE or BETWEEN
		/// there shows the bracket holds an operand, not a condition.
		/// </summary>
		private static bool IsBracketedOperand(ISQLParserContext reader)
		{
			// Every token read for the lookahead is recorded so that all of them can be returned
			// to the stream afterwards.
			var read = new System.Collections.Generic.List<Token>();
			int depth = 0;
			do
			{
				Token token = reader.Read();
				read.Add(token);
				// The first token read is the opening bracket, so depth starts at 1 and the loop
				// stops at its matching closing bracket or at end of input.
				depth += token is BracketOpen ? 1 : token is BracketClose ? -1 : 0;
			} while (depth > 0 && !(reader.Current is EndOfFile));

			Token next = reader.Current;
			bool operand = next is IArithmeticOperator || next is IRelationOperator || next is IS || next is IN || next is LIKE || next is BETWEEN;

			// Tokens are put back in reverse order so the stream resumes at the opening bracket
			// exactly as before.
			for (int i = read.Count - 1; i >= 0; i--)
			{
				reader.PutBack(read[i]);
			}
			return operand;
		}

		private static Bucket ParseRelation(ISQLParserContext reader)
		{
			Bucket result;

			// A leading bracket here is read as a bracketed condition, unless the token after its
			// closing bracket goes on with an operand, as in "(a + 1) = b": that bracket is
			// parsed as an arithmetic operand below.
			if (reader.Match<BracketOpen>() && !IsBracketedOperand(reader) && reader.Read<BracketOpen>())
			{
				// In "(a = 1) AND b = 2" the next token after the bracket is AND, so the bracket
				// is parsed as a nested condition with its own OR and AND levels.
				result = ParseCondition(reader);
				reader.ReadExpect<BracketClose>();
			}
			else
			{
				// The left operand is parsed as a full expression; a relation operator then
				// decides the form of the result.
				Bucket left = reader.ParseExpression();

				// EXISTS and NOT factors already produce relations, so no comparison operator
				// follows them.
				if (left is Relation)
				{
					// is EXISTS relation
					result = left;
				}
				else if (reader.Read<IS>())
				{
					// IS NOT NULL is built as NOT applied to IS NULL.
					bool negated = reader.Read<NOT>();
					reader.ReadExpect<NULL>();
					result = new Relations.UnaryRelation(left, new IsNullOperator());
					if (negated)
					{
						result = new Relations.UnaryRelation(result, new LogicalNOTOperator());
					}
				}
				else if (reader.Read<IN>())
				{
					result = new InRelation(left, ParseSubQuery(reader, new InSubQuery()));
				}
				else if (reader.Read<LIKE>())
				{
                    Bucket right = reader.ParseExpression();
					result = new BinaryRelation(left, right, new LikeOperator());
				}
				else if (reader.Read<BETWEEN>())
				{
					// The AND inside BETWEEN is consumed here before ParseANDCondition sees it, so
					// "x BETWEEN 1 AND 5" becomes AllCondition[x >= 1, x <= 5] with x shared by
					// both relations.
					Bucket left_value = reader.ParseExpression();
					reader.ReadExpect<AND>();
					Bucket right_value = reader.ParseExpression();

					var condition = new AllCondition();
					condition.AddRelation(new BinaryRelation(left, left_value, new CompareGreaterEqualOperator()));
					condition.AddRelation(new BinaryRelation(left, right_value, new CompareLessEqualOperator()));

					result = condition;
				}
				else if (reader.Current is IRelationOperator rop)
				{
					// The operator token is consumed, and its Op supplies the comparison for the
					// BinaryRelation.
					reader.Read();

					var right = reader.ParseExpression();

					result = new BinaryRelation(left, right, rop.Op);
				}
				else
				{
					throw new ArgumentException("E4188-27: expected relation operator, found " +
						reader.Current.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
				}
			}

			return result;
		}
	}
}
