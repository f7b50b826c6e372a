using System;
using System.Web;

namespace Communication.Interfaces
{
	/// <summary>
	/// An asynchronous request handler on the server's <see cref="HttpContextBase"/>; the request
	/// is done when the callback given to BeginProcessRequest is called.
	/// </summary>
	public interface IHttpAsyncHandler
	{
		bool IsReusable { get; }

		IAsyncResult BeginProcessRequest(HttpContextBase context, AsyncCallback cb, object extraData);

		void EndProcessRequest(IAsyncResult result);
	}
}
