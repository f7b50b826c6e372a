using System.Collections.Generic;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IProcedure.
	/// </summary>
	public interface IProcedure : ICatalogObject, ICatalogSchemaObject
	{
		string Name { get; }
		IEnumerable<ILockRequest> Locks { get; }
		IEnumerable<IParameter> Parameters { get; }
		bool Replace { get; }
		IVariable ReturnValue { get; }
		string SQLText { get; }
		IEnumerable<IStatement> Statements { get; }
		IEnumerable<IVariable> Variables { get; }
		byte[] GetByteCode();
		string GetQueryPlan();
	}
}
