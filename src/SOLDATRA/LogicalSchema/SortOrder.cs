namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Direction of an ORDER BY entry; written as an int into spooler orderings.
	/// </summary>
	public enum SortOrder
	{
		Ascending = 0,
		Descending = 1,
	}
}
