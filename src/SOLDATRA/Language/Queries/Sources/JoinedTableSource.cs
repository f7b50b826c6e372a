/*
 * Join of two table sources with an optional ON condition. Validation resolves both sides and the
 * condition. For an outer join it then marks every alias on the optional side with the join type
 * and makes them depend on aliases that the condition references from outside that side.
 * GetConditions merges the ON condition and both sides' conditions into one AllCondition. Search
 * arguments are gathered from the sides and the condition.
 */
using SOLDATRA.Extensions;
using SOLDATRA.Factory;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.LogicalSchema.Operators;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLDATRA.Language.Queries.Sources
{
	/// <summary>
	/// Represents a pair of tables joined together
	/// </summary>
	internal class JoinedTableSource : ITableSource, ISearchArgumentSource, ISQLRewriteElement, ISQLResolutionElement
	{
		#region Properties

		public Bucket			Condition	{ get; }
		public ITableSource		Left		{ get; }
		public ITableSource		Right		{ get; }
		public JoinType			JoinType	{ get; }

		/// <summary>
		/// Left tables come first, then right tables.
		/// </summary>
		public IEnumerable<ITableAlias> Tables => Left.Tables.Concat(Right.Tables);

		#endregion Properties

		#region Constructors

		public JoinedTableSource(ITableSource left, ITableSource right, JoinType jointype, Bucket condition)
		{
			Left = left;
			Right = right;
			JoinType = jointype;
			this.Condition = condition;
		}

		#endregion Constructors

		#region Compilation

		public void Validate(ISQLResolutionContext nc)
		{
			nc.Validate(Left);
			nc.Validate(Right);
			Condition?.Validate(nc);

			// Only outer joins record dependencies; inner and cross joins leave the aliases
			// unchanged.
			if((JoinType & JoinType.Outer) != 0)
			{
				// Gathers the alias of every query column in the condition, keeping each alias
				// once.
				IEnumerable<ITableAlias> predtabs = from QueryColumn cr in BucketOperations.GetSelfAndDescendants(Condition).OfType<QueryColumn>() select cr.Alias;
				predtabs = predtabs.Distinct();

				ITableSource outertabs;
				switch (JoinType)
				{
				// In a LEFT join the right side is optional, and in a RIGHT join the left side is.
				// Any other outer type raises E4200-01.
				case JoinType.Left:		outertabs = Right;	break;
				case JoinType.Right:	outertabs = Left;	break;
				default:				throw new NotSupportedException($"E4200-01: join type {JoinType} was not supported.");
				}

				HashSet<ITableAlias> outertables = new HashSet<ITableAlias>( outertabs.Tables);
				// For A LEFT JOIN B ON A.ID = B.AID, the predicate aliases are {A, B} and the
				// outer side is {B}. So B is marked LEFT and depends on A.
				IEnumerable<ITableAlias> shadowdependents = predtabs.Where(t => !outertables.Contains(t));
				
				SetDependOn(outertabs, JoinType, shadowdependents);
			}
		}


		public ICondition GetConditions()
		{
			AllCondition cc = new AllCondition();

			if(Condition != null)
				cc.AddRelation(Condition);

			// The ON condition comes first. Side conditions that are AllConditions are flattened
			// into the same list.
			cc.AddCondition(Left.GetConditions());                                 
			cc.AddCondition(Right.GetConditions());

			return cc;
		}

		public IEnumerable<ISearchArgument> QuerySearchArguments()
		{
			// Only members implementing ISearchArgumentSource take part; a null condition is
			// skipped by OfType.
			foreach(ISearchArgumentSource source in new object[] { Left, Right, Condition }.OfType<ISearchArgumentSource>())
			foreach(ISearchArgument sarg in source.QuerySearchArguments())
				yield return sarg;
		}


		#endregion Compilation

		public void GetReparseableString(IRewriteContext sb)
		{
			sb.Write(Left);
			// Join types other than these three write no keyword and read as plain JOIN.
			switch(JoinType) 
			{ 
			case JoinType.Left:		sb.Write(" LEFT");		break;
			case JoinType.Right:	sb.Write(" RIGHT");		break;
			case JoinType.Cross:	sb.Write(" CROSS");		break;
			}
			sb.Write(" JOIN ");
			sb.Write(Right);
			if(Condition != null)
			{
				sb.Write(" ON ");
				sb.Write(Condition);
			}
		}

		private void SetDependOn(ITableSource dependents, JoinType jointype, IEnumerable<ITableAlias> dependencies)
		{
			// Callers must pass a join type with an outer flag.
			Diagnostics.RuntimeChecking.Check((jointype & JoinType.Outer) != 0);
			foreach(var alias in dependents.Tables)
			{
				alias.SetJoinType(jointype);
				alias.SetDependOn(dependencies);
			}
		}
	}
}
