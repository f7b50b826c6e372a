using System;
using System.Collections.Specialized;
using System.Text;

using Communication.Exceptions;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP.Readers
{
    /// <summary>
    /// Reads one request's header from the connection's bytes: the request line and the header
    /// lines up to the empty line.
    /// </summary>
    public class HttpRequestReader
    {
        private readonly StringBuilder _line = new StringBuilder();
        private readonly StringBuilder _text = new StringBuilder();
        private int _linebytes;
        private byte[] _linebuffer = new byte[256];

        /// <summary>
        /// The header as received (request line and header lines).
        /// </summary>
        public string HeaderText => _text.ToString();

        public bool IsHeaderCompleted { get; private set; }

        public string HttpMethod { get; private set; }

        public string RawUrl { get; private set; }

        public string Protocol { get; private set; }

        public NameValueCollection Headers { get; } = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Takes header bytes from <paramref name="buffer"/>, moving <paramref name="offset"/>
        /// past them; stops right after the empty line that ends the header.
        /// </summary>
        public void ProcessData(byte[] buffer, ref int offset, int limit)
        {
            while (offset < limit && !IsHeaderCompleted)
            {
                var c = buffer[offset++];
                if (c == '\n')
                {
                    var line = Encoding.UTF8.GetString(_linebuffer, 0, _linebytes).TrimEnd('\r');
                    _linebytes = 0;
                    ProcessLine(line);
                }
                else
                {
                    if (_linebytes >= HttpContextLocal.HeaderLineMaximumBytes)
                        throw new HttpHeaderFormatException("E4645-11: HTTP header line too long.");
                    if (_linebytes == _linebuffer.Length) Array.Resize(ref _linebuffer, _linebuffer.Length * 2);
                    _linebuffer[_linebytes++] = c;
                }
            }
        }

        private void ProcessLine(string line)
        {
            if (HttpMethod == null)
            {
                // Empty lines before the request line are skipped (RFC 7230, 3.5).
                if (line.Length == 0) return;

                _text.AppendLine(line);
                var parts = line.Split(' ');
                if (parts.Length != 3 || !parts[2].StartsWith("HTTP/"))
                    throw new HttpHeaderFormatException("E4645-12: HTTP request line [" + line + "] was not accepted.");
                HttpMethod = parts[0].ToUpperInvariant();
                RawUrl = parts[1];
                Protocol = parts[2];
            }
            else if (line.Length == 0)
            {
                IsHeaderCompleted = true;
            }
            else
            {
                _text.AppendLine(line);
                var colon = line.IndexOf(':');
                if (colon <= 0)
                    throw new HttpHeaderFormatException("E4645-13: HTTP header line [" + line + "] was not accepted.");
                Headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }
        }
    }
}
