using System;
using System.Web;

namespace Communication.Interfaces.HTTP
{
	/// <summary>
	/// Puts one face on the handler kinds a server accepts.
	/// </summary>
	public interface IHttpHandlerWrapper
	{
		string Prefix { get; set; }

		Type HandlerType { get; set; }

		object GetService(Type stype);

		void Process(HttpContextBase context, IWebBrowserSession session, string hpath);
	}
}
