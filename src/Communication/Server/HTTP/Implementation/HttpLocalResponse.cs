using System;

using Communication.Server.HTTP.Implementation.Context;
using Communication.Server.HTTP.Implementation.Response;

namespace Communication.Server.HTTP.Implementation
{
	/// <summary>
	/// The response to one request of a connection.
	/// </summary>
	public class HttpLocalResponse : HttpResponse0Z
	{
		private readonly HttpContext010State _context;
		private readonly HttpLocalRequest _request;

		public HttpLocalResponse(HttpContext010State context, HttpLocalRequest request)
		{
			_context = context ?? throw new ArgumentNullException(nameof(context));
			_request = request ?? throw new ArgumentNullException(nameof(request));
		}

		protected override HttpContext010State Context => _context;

		protected override HttpLocalRequest Request => _request;

		protected override bool IsChunkedTransferEncodingSupported => _request.Protocol == "HTTP/1.1";

		/// <summary>
		/// Tells the response the handler has finished writing.
		/// </summary>
		internal void Finish() => QueueEvent(new WriteFinishEvent());

		/// <summary>
		/// Releases the response once it has been sent.
		/// </summary>
		internal void Cleanup() => QueueEvent(new CleanupEvent());
	}
}
