namespace SOLDATRA.Tokens
{
	/// <summary>
	/// Marks tokens that spell an arithmetic or bitwise operator.
	/// </summary>
	public interface IArithmeticOperator
	{
		LogicalSchema.OperatorPriority Priority { get; }
		LogicalSchema.Operator Op { get; }
	}
}
