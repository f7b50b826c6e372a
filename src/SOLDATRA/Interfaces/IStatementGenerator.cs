using SOLDATRA.Interfaces;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Engine contract: IStatementGenerator.
	/// </summary>
	public interface IStatementGenerator
	{
		void Generate();
	}
}
