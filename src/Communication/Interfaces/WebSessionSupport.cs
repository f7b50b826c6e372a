namespace Communication.Interfaces
{
	/// <summary>
	/// How a server takes part in web sessions: not at all, with sessions of its own, or with
	/// sessions shared through the session store.
	/// </summary>
	public enum WebSessionSupport
	{
		None,
		Local,
		Shared,
	}
}
