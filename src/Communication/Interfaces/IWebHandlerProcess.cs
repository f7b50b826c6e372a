using System.Web;

namespace Communication.Interfaces
{
	/// <summary>
	/// A handler that processes a request synchronously.
	/// </summary>
	public interface IWebHandlerProcess : IWebHandler
	{
		void Process(HttpContextBase context);
	}
}
