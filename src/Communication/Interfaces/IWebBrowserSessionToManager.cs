namespace Communication.Interfaces
{
	/// <summary>
	/// What a session manager tells one of its sessions.
	/// </summary>
	public interface IWebBrowserSessionToManager
	{
		/// <summary>
		/// The session has been added to the manager.
		/// </summary>
		void SessionAdded();

		/// <summary>
		/// The session's time is up; true if it ended at once.
		/// </summary>
		bool SessionExpired();

		/// <summary>
		/// The session is to be loaded from the session store.
		/// </summary>
		void PrepareForLoad();

		/// <summary>
		/// The session leaves the manager's cache.
		/// </summary>
		void Unload();
	}
}
