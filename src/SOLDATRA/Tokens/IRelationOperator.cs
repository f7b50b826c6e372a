namespace SOLDATRA.Tokens
{
	/// <summary>
	/// Marks tokens that spell a comparison.
	/// </summary>
	public interface IRelationOperator
	{
		LogicalSchema.Operator Op { get; }
	}
}
