namespace DRATAVEL.Data
{
	/// <summary>
	/// Kind of a content container; the values are those the database rows carry.
	/// </summary>
	public enum ContentContainerKind
	{
	}
}
