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
	/// An engine that runs in this process on a files directory or a block-device container.
	/// </summary>
	public interface IInProcessDataEngineAdapter : IDataEngineAdapter
	{
		string BlockDeviceDriver { get; set; }
		string SchemaDLL { get; set; }
		BlockDevices.ProtectionParameters Protection { get; set; }
	}
}
