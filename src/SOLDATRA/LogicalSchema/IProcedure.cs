using System;
using System.Collections.Generic;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Load;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Records;
using SOLDATRA.DataTypes.Abstract;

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
