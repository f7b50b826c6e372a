using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IParameter.
	/// </summary>
	public interface IParameter : IVariable
	{
		int ParameterIndex { get; set; }
		object DefaultValue { get; set; }
	}
}
