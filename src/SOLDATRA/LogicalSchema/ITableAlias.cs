using System;
using System.Collections.Generic;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ITableAlias.
	/// </summary>
	public interface ITableAlias : ILockRequest
	{
		int ID { get; }
		ITableDefinition Table { get; }
		TableAction Action { get; }
		bool CanSelect { get; }
		string Name { get; set; }
		JoinType JoinType { get; }
		bool IsSelected { get; }
		bool IsOuter { get; }
		bool IsKeyUpdate { get; set; }
		bool RequireSpooler { get; set; }
		double EstimatedRowCount { get; }
		IReadOnlyCollection<ITableAlias> DependOnTables { get; }
		object Origin { get; }
		IQueryTable GetQueryTable();
		IQueryColumn GetQueryColumn(object argument, bool throwif = true);
		void SetOrigin(object origin);
		void SetSelected();
		void SetJoinType(JoinType jointype);
		void SetDependOn(IEnumerable<ITableAlias> aliases);
		bool MatchName(string name);
		void GetReparseableString(IRewriteContext sb);
		void Validate(ISQLResolutionContext nc);
		IColumn GetColumn(object columnname);
	}
}
