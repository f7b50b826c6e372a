using System.Collections.Generic;
using SOLDATRA.Interfaces;
using SOLDATRA.LogicalSchema;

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
