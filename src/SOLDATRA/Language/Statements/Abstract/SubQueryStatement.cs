using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
using System;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Statements.Abstract
{
	/// <summary>
	/// Represents a value of a subquery expression.
	/// </summary>
	abstract class SubQueryStatement : DataQueryStatement, ISubQueryStatement
	{
		/// <summary>
		/// True if the query will be planned as part of its outer relation.
		/// </summary>
		public bool IsPartOfNestedIteration
		{
			get; private set;
		}

		/// <summary>
		/// The parent data statement.
		/// </summary>
		public sealed override DataStatement ParentStatement
		{
			get;
		}

		public SubQueryStatement(DataStatement parent)
		{
			// Registration with the parent happens inside the constructor, so it must occur before
			// the parent is validated; AddSubQuery checks this.
			this.ParentStatement = parent ?? throw new ArgumentNullException("parent");
			this.ParentStatement.AddSubQuery(this);
		}

		public bool MakePartOfNestedIteration()
		{
			// Can be set only once; a second call fails the check.
			RuntimeChecking.Check(!this.IsPartOfNestedIteration);
			this.IsPartOfNestedIteration = true;
			return true;
		}

		public override void Emit(StatementContext context)
		{
			// Nested subqueries are emitted by their outer relation, so emitting them here would
			// produce their code twice.
			if (!IsPartOfNestedIteration)
				base.Emit(context);
		}
	}
}
