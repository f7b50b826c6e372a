using SOLDATRA.Interfaces;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Engine contract: ICCodeGenerator.
	/// </summary>
	public interface ICCodeGenerator
	{
	}
}
