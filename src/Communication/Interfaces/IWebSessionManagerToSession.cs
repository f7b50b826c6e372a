namespace Communication.Interfaces
{
	/// <summary>
	/// What a session tells its manager.
	/// </summary>
	public interface IWebSessionManagerToSession
	{
		/// <summary>
		/// (Re)schedules the session's expiration from its time to live.
		/// </summary>
		void ScheduleExpiration(IWebBrowserSession session);

		/// <summary>
		/// The session has expired: the manager drops it.
		/// </summary>
		void ReportExpired(IWebBrowserSession session);
	}
}
