using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;

using Communication.Server.HTTP.Readers;

namespace Communication.Server.HTTP.Implementation
{
	/// <summary>
	/// One request of a connection, built from its header; the body is collected as it arrives
	/// and read whole through InputStream.
	/// </summary>
	public class HttpLocalRequest : HttpRequestBase
	{
		private readonly HttpRequestReader _reader;
		private readonly MemoryStream _content = new MemoryStream();
		private readonly Uri _url;
		private readonly string _path;
		private readonly NameValueCollection _query;
		private HttpCookieCollection _cookies;
		private bool _completed;

		/// <summary>
		/// The request's number on its connection (1, 2, ...).
		/// </summary>
		public int LocalRequestID { get; }

		/// <summary>
		/// The HTTP version of the request line ("HTTP/1.1").
		/// </summary>
		public string Protocol => _reader.Protocol;

		public HttpLocalRequest(HttpRequestReader reader, int requestid, bool secure, string localaddress)
		{
			_reader = reader ?? throw new ArgumentNullException(nameof(reader));
			LocalRequestID = requestid;

			var host = reader.Headers["Host"] ?? localaddress ?? "localhost";
			var raw = reader.RawUrl;
			if(!Uri.TryCreate(raw, UriKind.Absolute, out _url) || !_url.Scheme.StartsWith("http"))
			{
				_url = new Uri((secure ? "https://" : "http://") + host + (raw.StartsWith("/") ? raw : "/" + raw));
			}
			_path = Uri.UnescapeDataString(_url.AbsolutePath);
			_query = HttpUtility.ParseQueryString(_url.Query);
		}

		public override string HttpMethod => _reader.HttpMethod;
		public override string RawUrl => _reader.RawUrl;
		public override Uri Url => _url;
		public override string Path => _path;

		/// <summary>
		/// The server serves one application, at its root.
		/// </summary>
		public override string ApplicationPath => "/";
		public override NameValueCollection QueryString => _query;
		public override NameValueCollection Headers => _reader.Headers;
		public override string UserAgent => _reader.Headers["User-Agent"];
		public override string ContentType { get => _reader.Headers["Content-Type"]; set => _reader.Headers["Content-Type"] = value; }

		/// <summary>
		/// The length the Content-Length header states (0 if none); the received length once the
		/// body is complete.
		/// </summary>
		public override int ContentLength
		{
			get
			{
				if(_completed) return (int)_content.Length;
				int.TryParse(_reader.Headers["Content-Length"], out var length);
				return length;
			}
		}

		/// <summary>
		/// Whether the body comes in chunks (Transfer-Encoding: chunked).
		/// </summary>
		public bool IsChunked => (_reader.Headers["Transfer-Encoding"] ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;

		/// <summary>
		/// Whether the client asked to close the connection after this request (or speaks
		/// HTTP/1.0 without keep-alive).
		/// </summary>
		public bool IsConnectionClose
		{
			get
			{
				var connection = _reader.Headers["Connection"] ?? "";
				if(connection.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0) return true;
				return Protocol == "HTTP/1.0" && connection.IndexOf("keep-alive", StringComparison.OrdinalIgnoreCase) < 0;
			}
		}

		public override Stream InputStream
		{
			get
			{
				_content.Position = 0;
				return _content;
			}
		}

		public override HttpCookieCollection Cookies
		{
			get
			{
				if(_cookies == null)
				{
					_cookies = new HttpCookieCollection();
					foreach(var pair in (_reader.Headers["Cookie"] ?? "").Split(';'))
					{
						var eq = pair.IndexOf('=');
						if(eq > 0) _cookies.Add(new HttpCookie(pair.Substring(0, eq).Trim(), pair.Substring(eq + 1).Trim()));
					}
				}
				return _cookies;
			}
		}

		/// <summary>
		/// The content reader the body needs: chunked, by length, or none (no body).
		/// </summary>
		internal HttpContentReader CreateContentReader()
		{
			if(IsChunked) return new ChunkedReader(this);
			if(0 < ContentLength) return new BasicReader(this);
			return null;
		}

		/// <summary>
		/// Appends received body bytes.
		/// </summary>
		internal void ProcessContent(byte[] buffer, int offset, int count)
		{
			_content.Write(buffer, offset, count);
		}

		/// <summary>
		/// Marks the body as complete.
		/// </summary>
		internal void SetRequestReaderCompleted()
		{
			_completed = true;
			_content.Position = 0;
		}
	}
}
