using System;
using System.IO;
using System.Text;
using System.Web;

using Common;
using Communication.Interfaces;

namespace Communication.Server.HTTP
{
	/// <summary>
	/// The default error page: the status line as title and heading, and the error's message.
	/// </summary>
	public class HttpResponseFormatter : IHttpResponseFormatter
	{
		public void ResultToHttpResponse(Stream stream, string status, Exception error)
		{
			var message = error?.PruneToSignificant().Message;
			var html = new StringBuilder();
			html.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>").Append(HttpUtility.HtmlEncode(status)).Append("</title></head>\n<body><h1>")
				.Append(HttpUtility.HtmlEncode(status)).Append("</h1>\n");
			if (message != null) html.Append("<p>").Append(HttpUtility.HtmlEncode(message)).Append("</p>\n");
			html.Append("</body></html>\n");

			var bytes = new UTF8Encoding(false).GetBytes(html.ToString());
			stream.Write(bytes, 0, bytes.Length);
		}
	}
}
