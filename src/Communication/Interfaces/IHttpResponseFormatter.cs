using System;
using System.IO;

namespace Communication.Interfaces
{
	/// <summary>
	/// Renders an error (or a result) as the body of an HTTP response.
	/// </summary>
	public interface IHttpResponseFormatter
	{
		void ResultToHttpResponse(Stream stream, string status, Exception error);
	}
}
