using System;
using System.Collections.Generic;

namespace Communication.Interfaces
{
	/// <summary>
	/// An HTTP server: handlers mapped by path prefix.
	/// </summary>
	public interface IHttpServer : IServerServiceControl, IDisposable
	{
		string Location { get; }

		IEnumerable<HttpHandlerMapping> HandlerMappings { get; }

		void AddHandlerMapping(string path, object routehandler);
	}
}
