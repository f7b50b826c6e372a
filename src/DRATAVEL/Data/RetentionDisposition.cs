namespace DRATAVEL.Data
{
	/// <summary>
	/// State of a retention of content under a policy; the values are those the database rows carry.
	/// </summary>
	public enum RetentionDisposition
	{
	}
}
