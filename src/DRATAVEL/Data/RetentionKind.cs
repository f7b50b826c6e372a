namespace DRATAVEL.Data
{
	/// <summary>
	/// Kind of object a retention is held on.
	/// </summary>
	public enum RetentionKind
	{
		Content = 0,
	}
}
