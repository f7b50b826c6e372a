using SOLDATRA.Interfaces;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Engine contract: ISourceCodeOutput.
	/// </summary>
	public interface ISourceCodeOutput
	{
		void EmitCode(string code);
	}
}
