namespace SOLDATRA.Op.Cursor
{
	/// <summary>
	/// Properties that CursorGetProperty pushes onto the stack.
	/// </summary>
	public enum CursorProperty
	{
		IsCleared = 0,
		IsSelected = 1,
	}
}
