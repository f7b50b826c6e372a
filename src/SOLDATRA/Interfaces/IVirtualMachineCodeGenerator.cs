using SOLDATRA.Interfaces;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Engine contract: IVirtualMachineCodeGenerator.
	/// </summary>
	public interface IVirtualMachineCodeGenerator
	{
		IDataEngineCodelet Generate(object bucket, params object[] parameters);
	}
}
