using System;
using System.Collections.Generic;
using SOLDATRA.Interfaces;
using SOLDATRA.Records;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Engine contract: IDataEngineResult.
	/// </summary>
	public interface IDataEngineResult
	{
		IReadOnlyList<RecordSet> RecordSets { get; set; }
		Exception Error { get; set; }
		IReadOnlyList<IDataEngineMessage> Messages { get; set; }
	}
}
