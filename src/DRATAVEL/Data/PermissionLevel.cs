namespace DRATAVEL.Data
{
	/// <summary>
	/// Permission a user holds on a repository host, checked by the host access control for each function call.
	/// </summary>
	public enum PermissionLevel
	{
		All = 0,
		ContentRead = 1,
		ContentWrite = 2,
		AttachmentRead = 3,
		AttachmentWrite = 4,
		AttachmentSigner = 5,
	}
}
