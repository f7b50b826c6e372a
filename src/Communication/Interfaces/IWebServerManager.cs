namespace Communication.Interfaces
{
	/// <summary>
	/// Enlists a server with the shared session store.
	/// </summary>
	public interface IWebServerManager
	{
		/// <summary>
		/// Enlists the server described by <paramref name="manifest"/>; returns its identifier.
		/// </summary>
		byte[] Enlist(ServerManifest manifest, WebServerState state);
	}
}
