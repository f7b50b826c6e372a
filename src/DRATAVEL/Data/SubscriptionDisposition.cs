namespace DRATAVEL.Data
{
	/// <summary>
	/// Outcome of a subscription for one anchor key; the values are those the database rows carry.
	/// </summary>
	public enum SubscriptionDisposition
	{
	}
}
