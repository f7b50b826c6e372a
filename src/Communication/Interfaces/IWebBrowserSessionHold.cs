namespace Communication.Interfaces
{
	/// <summary>
	/// A hold on a browser session: while one is held, the session does not expire.
	/// </summary>
	public interface IWebBrowserSessionHold
	{
	}
}
