using SOLDATRA.Interfaces;
using SOLDATRA.Op;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Engine contract: IParameterInfo.
	/// </summary>
	public interface IParameterInfo
	{
		string Name { get; }
		Instruction Instruction { get; }
	}
}
