/*
 * Table source holding exactly one alias. Tables yields only that alias, GetConditions returns a
 * new empty AllCondition, and rewriting writes the alias.
 */
using SOLDATRA.Extensions;
using SOLDATRA.Factory;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema;
using System;
using System.Collections.Generic;


namespace SOLDATRA.Language.Queries.Sources
{
		/// <summary>
		/// Represents a single table source.
		/// </summary>
	internal class SingleTableSource : ITableSource, ISQLRewriteElement
	{
		// attributes

		public ITableAlias						Table{ get; }

		public IEnumerable<ITableAlias>			Tables
		{
			get
			{
				yield return Table;
			}
		}


		// constructors

		public SingleTableSource(ITableAlias table)
		{
			// A null alias is rejected at construction.
			Table = table	?? throw new ArgumentNullException("table");
		}

		// run-time

		public override string ToString() => GetType().Name + "(" + this.Table + ")";

		// compile-time

		public ICondition GetConditions() => new AllCondition(); 

		public void GetReparseableString(IRewriteContext sb) => sb.Write(Table);
		
	}
}
