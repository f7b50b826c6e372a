/*
 * Holds a static read-only array listing HTTP server types: handler and session interfaces, the
 * server and its management type, the WebSocket protocol and helper, a handler wrapper factory,
 * virtual path, chunked writer, SQL session schema, session serializer, an authentication
 * exception and a user agent qualifier.
 */
using System;
using Common;
using Communication.Interfaces;
using Communication.Server.HTTP;
using Communication.Server.HTTP.SQL;
using Communication.Server.HTTP.WebSockets;
using Communication.Server.HTTP.Writers;

namespace Communication.Configuration.Components {
	class SERVER_HTTP_ComponentTypeSet {
		public SERVER_HTTP_ComponentTypeSet () {
		}

		static readonly Type[] _types = {
			typeof (IWebHandlerProcessSession),
			typeof (IHttpHandler),
			typeof (IWebHandlerWithSessionSupport),

			typeof (HttpServer),
			typeof (HttpServerMif),

			typeof (WebSocketProtocol),
			typeof (WebSocketHandlerHelper),

			typeof (HttpHandlerWrapperFactory),

			typeof (HttpVirtualPath),
			typeof (HttpChunkedWriter),
			typeof (SqlWebSessionManagerSchema),

			typeof (SessionDataSerializer),

			typeof (Exceptions.WebSessionAuthenticationException),

			typeof (WebSocketHandlerHelper), 
			typeof (HttpUserAgentQualifier)
		};
	}
}
