namespace Communication.Interfaces
{
	/// <summary>
	/// The state a server enlists with in the shared session store.
	/// </summary>
	public enum WebServerState
	{
		Void,
	}
}
