namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// What a statement does with a table reference.
	/// </summary>
	public enum TableAction
	{
		SELECT = 0,
		UPDATE = 1,
		DELETE = 2,
	}
}
