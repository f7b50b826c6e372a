namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Direction in which a cursor walks an index; Reverse is the same as Backward.
	/// </summary>
	public enum CursorDirection
	{
		none = 0,
		Forward = 1,
		Backward = 2,
		Reverse = Backward,
	}
}
