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

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Engine contract: IDataEngineCodelet.
	/// </summary>
	public interface IDataEngineCodelet
	{
		byte[] CommandCode { get; set; }
		byte[] QueryPlan { get; set; }
		string SQLText { get; set; }
		object SyntaxObject { get; set; }
		string Listing { get; set; }
		System.Collections.Generic.IEnumerable<SOLDATRA.LogicalSchema.IParameter> Parameters { get; set; }
	}
}
