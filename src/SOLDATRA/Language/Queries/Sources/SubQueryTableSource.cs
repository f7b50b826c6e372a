/*
 * Table source over a subquery. It exposes the subquery's tables and adds no conditions of its
 * own.
 */
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema;
using System;
using System.Collections.Generic;

namespace SOLDATRA.Language.Queries.Sources
{
	internal class SubQueryTableSource : ITableSource
	{
		public SubQueryStatement Query { get; }

		public IEnumerable<ITableAlias> Tables => Query.Tables;

		public SubQueryTableSource(ISubQueryStatement query)
		{
			// The argument must be a SubQueryStatement; null or any other implementation raises
			// ArgumentNullException.
			Query = query as SubQueryStatement ?? throw new ArgumentNullException("query");
		}


		// run-time

		public override string ToString() => GetType().Name;


		// compile-time

		public ICondition GetConditions()
		{
			AllCondition cc = new AllCondition();
			return cc;
		}

	}
}
