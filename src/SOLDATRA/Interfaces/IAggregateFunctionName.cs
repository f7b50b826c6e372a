using SOLDATRA.Interfaces;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// A built-in function name that stands for an aggregate.
	/// </summary>
	public interface IAggregateFunctionName : IBuiltInFunctionName
	{
	}
}
