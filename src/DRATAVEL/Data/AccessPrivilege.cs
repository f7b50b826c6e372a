namespace DRATAVEL.Data
{
	/// <summary>
	/// Privilege an access-control entry grants a user on an item: read it, write it, or own it.
	/// </summary>
	public enum AccessPrivilege
	{
		Read = 0,
		Write = 1,
		Owner = 2,
	}
}
