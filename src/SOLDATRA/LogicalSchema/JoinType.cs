namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Join kinds; Left and Right carry the Outer bit.
	/// </summary>
	[System.Flags]
	public enum JoinType
	{
		Inner = 0,
		Outer = 1,
		Left = 3,
		Right = 5,
		Cross = 8,
	}
}
