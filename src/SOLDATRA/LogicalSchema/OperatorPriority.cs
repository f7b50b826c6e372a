namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Binding strength of arithmetic operators; Multiplication binds tighter than Addition.
	/// </summary>
	public enum OperatorPriority
	{
		Addition = 1,
		Multiplication = 2,
	}
}
