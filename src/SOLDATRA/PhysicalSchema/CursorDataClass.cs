namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Which record of a cursor a field access addresses: the table row, the search key or the insert record.
	/// </summary>
	public enum CursorDataClass
	{
		Table = 0,
		Search = 1,
		Insert = 2,
		InsertIdentity = 3,
	}
}
