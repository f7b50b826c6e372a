using System;
using System.IO;
using System.Net;
using System.Text;
using Communication.Interfaces;

namespace DORLERIA.Web.DAV
{
    /// <summary>
    /// Writes the body of an error response of the DAV web server: a small HTML page with the
    /// status line and the error's message.
    /// </summary>
    public class AONDAVResponseFormatter : IHttpResponseFormatter
    {
        public override string ToString() => GetType().Name;

        public void ResultToHttpResponse(Stream stream, string status, Exception error)
        {
            var title = WebUtility.HtmlEncode(status ?? "");
            var b = new StringBuilder();

            b.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>").Append(title).Append("</title></head>\n<body><h1>").Append(title).Append("</h1>\n");
            if (error != null)
            {
                b.Append("<p>").Append(WebUtility.HtmlEncode(error.Message)).Append("</p>\n");
            }
            b.Append("</body></html>\n");

            var bytes = new UTF8Encoding(false).GetBytes(b.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
