namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Accumulation methods of the AggregateAccumulate instruction.
	/// </summary>
	public enum AggregateMethod
	{
		Minimum = 1,
		Maximum = 2,
	}
}
