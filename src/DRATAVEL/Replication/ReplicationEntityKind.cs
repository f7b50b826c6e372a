namespace DRATAVEL.Replication
{
	/// <summary>
	/// Kind of entity a replication read starts from.
	/// </summary>
	public enum ReplicationEntityKind
	{
		Anchor = 0,
	}
}
