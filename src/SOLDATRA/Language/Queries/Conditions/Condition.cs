/*
 * Base for a chain of relations combined by a single binary logical operator, always typed BIT.
 * Validation, variable allocation and rewriting walk the relations in insertion order. Emission
 * leaves one combined value on the stack by folding the relations left to right.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLDATRA.Extensions;
using SOLDATRA.Factory;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Stack;
using SOLDATRA.Diagnostics;

namespace SOLDATRA.Language.Queries.Conditions
{
	internal abstract class Condition : Bucket, IGenerateCode, ISQLResolutionElement, IBucketContainer
	{
		// attributes

		private readonly List<Bucket> _relations;

		public bool IsEmpty => _relations.Count == 0;

		public IEnumerable<Bucket> Relations => _relations;

		public LogicalSchema.Operator Operator { get; }


		// constructors
		protected Condition(LogicalSchema.Operator op, IEnumerable<Bucket> relations = null)
		{
			Operator = op ?? throw new ArgumentNullException(nameof(op));
			_relations = new List<Bucket>();
			if(relations!=null)
			{
				// Null entries are rejected before any relation is stored.
				RuntimeChecking.Check(!relations.Any(r => r==null));
				_relations.AddRange(relations);
			}
		}


		IEnumerable<Bucket> IBucketContainer.GetDescendants() => Relations;
							

		// queries

		public virtual void AddRelation(Bucket argument)
		{
			RuntimeChecking.Check(argument!=null);
			_relations.Add(argument);
		}		


		public override void Validate(ISQLResolutionContext nc)
		{
			foreach(Bucket relation in _relations)
				nc.Validate(relation);
		}


		public void Emit(StatementContext context)
		{
			// First() throws on an empty list, so Emit needs at least one relation; callers can
			// check IsEmpty.
			Bucket first = _relations.First();
			context.Emit(first);

			// For relations a, b and c the emitted sequence is a, b, op, c, op, which evaluates
			// ((a op b) op c).
			foreach(Bucket relation in _relations.Skip(1))
			{
				context.Emit(relation);
				context.Emit(new Op.Stack.BinaryOperation(Operator, Factory.DataTypeFactory.BIT));
			}
		}


		public override void AllocateVariables(StatementContext context)
		{
			foreach(Bucket relation in _relations)
				relation.AllocateVariables(context);
		}


		public override void GetReparseableString(IRewriteContext sb)
		{
			using(var e = _relations.GetEnumerator())
			{
				// An empty condition writes nothing. Otherwise relations are separated by a space,
				// the operator text and a space.
				if(e.MoveNext())
				{ 
					sb.Write(e.Current);
					while(e.MoveNext())
					{
						sb.Append(" ");
						sb.Append(Operator.GetReparseableString());
						sb.Append(" ");
						sb.Write(e.Current);
					}
				}
			}
		}

		public override LogicalSchema.IDataType GetDataType() => Factory.DataTypeFactory.BIT;

		/// <summary>
		/// Constant only when every relation is constant; an empty condition counts as constant
		/// because All is true on an empty sequence.
		/// </summary>
		protected override bool GetIsConstant() => Relations.All(r => r.IsConstant);
	}
}
