namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Marks operators by operand kind; data types check it to accept an operator.
	/// </summary>
	public interface FloatOperator
	{
	}
}
