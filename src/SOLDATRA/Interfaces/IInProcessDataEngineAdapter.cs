using SOLDATRA.Interfaces;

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
