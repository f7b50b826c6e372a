namespace Communication.Interfaces
{
	/// <summary>
	/// Finds (or starts) the browser session of a request from its session cookie.
	/// </summary>
	public interface ICookieWebSessionBinder
	{
		/// <summary>
		/// False while the cookie is still being verified (the response then carries the
		/// verification).
		/// </summary>
		bool TryGetSession(out IWebBrowserSession session);
	}
}
