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
	/// Logical schema contract: ILockRequest.
	/// </summary>
	public interface ILockRequest
	{
		PhysicalSchema.LOCK_TYPE LockType { get; }
		PhysicalSchema.LOCK_MODE LockMode { get; }
		int SchemaID { get; }
		int TableID { get; }
	}
}
