namespace DRATAVEL.Data
{
	/// <summary>
	/// Operation an attach request asks for on one attachment of an anchor.
	/// </summary>
	public enum AttachAction
	{
		Attach = 0,
		Detach = 1,
		Write = 2,
		WriteSigned = 3,
	}
}
