namespace DRATAVEL.Data
{
	/// <summary>
	/// State of a retention policy; the values are those the database rows carry.
	/// </summary>
	public enum PolicyDisposition
	{
	}
}
