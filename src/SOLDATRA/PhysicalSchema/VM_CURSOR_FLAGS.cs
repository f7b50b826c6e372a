namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Flags of the CursorOpen instruction (six bits).
	/// </summary>
	[System.Flags]
	public enum VM_CURSOR_FLAGS
	{
		None = 0,
		AllIndexes = 1,
		Updateable = 2,
		Reverse = 4,
	}
}
