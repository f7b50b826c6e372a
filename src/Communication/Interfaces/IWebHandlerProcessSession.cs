using System.Web;

namespace Communication.Interfaces
{
	/// <summary>
	/// A handler that processes a request synchronously, with its session and the path below its
	/// prefix.
	/// </summary>
	public interface IWebHandlerProcessSession : IWebHandler
	{
		void Process(HttpContextBase context, IWebBrowserSession session, string hpath);
	}
}
