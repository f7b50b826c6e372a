using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;

namespace Communication.Server.HTTP.Implementation.Response
{
    /// <summary>
    /// The response as handlers see it (status, headers, cookies, output stream) and its encoded
    /// header.
    /// </summary>
    public abstract class HttpResponse02Header : HttpResponse01State
    {
        private readonly NameValueCollection _headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        private readonly HttpCookieCollection _cookies = new HttpCookieCollection();
        private int _status = 200;
        private string _description;
        private string _contenttype;
        private Encoding _encoding = new UTF8Encoding(false);
        private Stream _output;

        public override int StatusCode
        {
            get { return _status; }
            set { CheckHeaderWritable(); _status = value; _description = null; }
        }

        public override string StatusDescription
        {
            get { return _description ?? HttpWorkerRequest.GetStatusDescription(_status); }
            set { CheckHeaderWritable(); _description = value; }
        }

        public override string Status
        {
            get { return _status + " " + StatusDescription; }
            set
            {
                CheckHeaderWritable();
                var space = value.IndexOf(' ');
                _status = int.Parse(space < 0 ? value : value.Substring(0, space));
                _description = space < 0 ? null : value.Substring(space + 1);
            }
        }

        public override string ContentType
        {
            get { return _contenttype; }
            set { CheckHeaderWritable(); _contenttype = value; }
        }

        public override Encoding ContentEncoding
        {
            get { return _encoding; }
            set { _encoding = value; }
        }

        public override string Charset { get; set; }

        public override NameValueCollection Headers => _headers;

        public override HttpCookieCollection Cookies => _cookies;

        public override string RedirectLocation
        {
            get { return _headers["Location"]; }
            set { _headers["Location"] = value; }
        }

        public override Stream OutputStream => _output ?? (_output = new HttpResponseWriteStream(this));

        public override void AddHeader(string name, string value) => AppendHeader(name, value);

        public override void AppendHeader(string name, string value)
        {
            CheckHeaderWritable();
            _headers.Add(name, value);
        }

        public override void SetCookie(HttpCookie cookie) => _cookies.Set(cookie);

        public override void Write(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            var bytes = _encoding.GetBytes(s);
            OutputStream.Write(bytes, 0, bytes.Length);
        }

        public override void BinaryWrite(byte[] buffer) => OutputStream.Write(buffer, 0, buffer.Length);

        public override void Flush() { }

        public override void Redirect(string url) => Redirect(url, false);

        public override void Redirect(string url, bool endResponse)
        {
            StatusCode = 302;
            RedirectLocation = url;
        }

        private void CheckHeaderWritable()
        {
            if (!IsHeaderWritable && !(State is ContentBuffering))
                throw new InvalidOperationException("E3153-13: HTTP response [" + this + "] header already sent.");
        }

        /// <summary>
        /// Whether a body may follow the header (1xx, 204 and 304 have none).
        /// </summary>
        protected bool HasBody => !(_status < 200 || _status == 204 || _status == 304);

        protected override byte[] EncodeHeader(long contentlength)
        {
            var sb = new StringBuilder();
            sb.Append(Request.Protocol == "HTTP/1.0" ? "HTTP/1.0" : "HTTP/1.1").Append(' ').Append(Status).Append("\r\n");

            if (_contenttype != null && HasBody)
            {
                var ct = _contenttype;
                if (Charset != null && ct.IndexOf("charset", StringComparison.OrdinalIgnoreCase) < 0) ct += "; charset=" + Charset;
                sb.Append("Content-Type: ").Append(ct).Append("\r\n");
            }
            // A HEAD answered without its body states no length, rather than a false 0.
            if (HasBody && _headers["Content-Length"] == null && !(Request.HttpMethod == "HEAD" && contentlength == 0)) sb.Append("Content-Length: ").Append(contentlength).Append("\r\n");
            sb.Append("Date: ").Append(DateTime.UtcNow.ToString("R")).Append("\r\n");

            foreach (string name in _headers)
            {
                foreach (var value in _headers.GetValues(name))
                    sb.Append(name).Append(": ").Append(value).Append("\r\n");
            }
            foreach (string name in _cookies)
            {
                var cookie = _cookies[name];
                sb.Append("Set-Cookie: ").Append(cookie.Name).Append('=').Append(cookie.Value);
                if (cookie.Path != null) sb.Append("; Path=").Append(cookie.Path);
                if (cookie.Expires != DateTime.MinValue) sb.Append("; Expires=").Append(cookie.Expires.ToUniversalTime().ToString("R"));
                if (cookie.Secure) sb.Append("; Secure");
                if (cookie.HttpOnly) sb.Append("; HttpOnly");
                sb.Append("\r\n");
            }
            OnComposeHeader(sb);
            sb.Append("\r\n");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
