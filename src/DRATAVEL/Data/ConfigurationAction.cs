namespace DRATAVEL.Data
{
	/// <summary>
	/// Setting a configuration request changes on the repository node.
	/// </summary>
	public enum ConfigurationAction
	{
		RepositoryLocationSet = 0,
		RepositoryOwnerSet = 1,
		StorageKeyAssign = 2,
	}
}
