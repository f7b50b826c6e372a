/*
 * Conjunction of relations combined with the logical AND operator. Adding another AllCondition
 * flattens it into this list, and search arguments are collected from each relation that can
 * supply them.
 */
using System.Collections.Generic;
using System.Linq;
using SOLDATRA.Factory;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.LogicalSchema.Operators;
using SOLDATRA.Op.Stack;
using System;
using SOLDATRA.Diagnostics;

namespace SOLDATRA.Language.Queries.Conditions
{
	// collection of one or more expressions which are combined via logical AND
	internal class AllCondition : Condition, ICondition, ISearchArgumentSource
	{
		// constructors

		public AllCondition(IEnumerable<Bucket> relations = null) 
		: base(new LogicalANDOperator(), relations)
		{
		}

		/// <summary>
		/// The other's relations are copied into a new list through the base constructor, without
		/// the flattening done by AddRelation.
		/// </summary>
		public AllCondition(AllCondition other) : this(other.Relations)
		{
		}


		// run-time

		public IEnumerable<ISearchArgument> QuerySearchArguments()
		{
			foreach(ISearchArgumentSource source in Relations.OfType<ISearchArgumentSource>())
			foreach(ISearchArgument sarg in source.QuerySearchArguments())
				yield return sarg;
		}


		// validate
		public override void AddRelation(Bucket relation)
		{
			// Flattening recurses: adding AllCondition(a, AllCondition(b, c)) appends a, b and c
			// one by one.
			if(relation is AllCondition obr)
			{
				foreach(Bucket b in obr.Relations)
					AddRelation(b);
			}
			else
				base.AddRelation(relation);
		}


		public void AddCondition(ICondition condition)
		{
			// Only conditions that are buckets are accepted; any other kind raises E4200-05.
			if(condition is Bucket b)
				AddRelation(b);
			else
				throw new NotSupportedException($"E4200-05: condition [{condition}] was not accepted.");
		}
	}
}
