namespace Communication.Interfaces
{
	/// <summary>
	/// The browser session a request belongs to, as handlers receive it.
	/// </summary>
	public interface IWebBrowserSession
	{
	}
}
