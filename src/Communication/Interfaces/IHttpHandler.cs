using System.Web;

namespace Communication.Interfaces
{
	/// <summary>
	/// A synchronous request handler on the server's <see cref="HttpContextBase"/>.
	/// </summary>
	public interface IHttpHandler
	{
		bool IsReusable { get; }

		void ProcessRequest(HttpContextBase context);
	}
}
