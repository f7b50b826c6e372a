/*
 * Runs the client side of one WebSocket connection over a TcpClient, optionally wrapped in TLS.
 * ConnectAsync opens the socket and completes any TLS handshake. It then sends the HTTP upgrade
 * request and checks the server's Sec-WebSocket-Accept against a hash of the random key made in
 * the constructor; only then does the state become Open and a recurring pong heartbeat start.
 * Outgoing frames go through a shared queue that one writer at a time drains to the stream, while
 * ReceiveAsync pulls raw bytes into ReadBuffer, answers pings itself and returns data frames.
 * Entering Closed fails queued frames and disposes the stream, socket and buffers; a received
 * close frame, a receive error or Dispose can each cause it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Statistics;
using Communication.Diagnostics;
using Communication.Monitoring;
using Log = Common.Log;

namespace Communication.Client.WebSocket
{
    public class ClientWebSocket : IDisposable
    {
    /* public: */

        public ClientWebSocket(WebSocketConnectParameters parameters)
        {
            // IDs come from a static counter shared by all instances and incremented atomically.
            // The first instance gets 1, and concurrent constructors never share an ID; ToString
            // and the connection log lines show it.
            ID              = Interlocked.Increment(ref _idseed);
            Parameters      = parameters ?? throw new ArgumentNullException(nameof(parameters));
            WriteBuffer     = new WebSocketWriteFrameBuffer(true);
            ReadBuffer      = new WebSocketReadFrameBuffer();

            // Sixteen random bytes, base64-encoded to a 24-character key, are sent as
            // Sec-WebSocket-Key on every upgrade attempt of this instance. CheckSecAccept needs
            // the same string later, so it is kept for the object's lifetime.
            byte[] key      = new byte[16];
            RandomNumberGenerator.Create().GetBytes(key);
            SecKey = Convert.ToBase64String(key);

            _sendqueue      = new Queue<Frame>();
            // The URI is parsed on first use of URI, so a malformed Location throws then rather
            // than in the constructor.
            _uri            = new Lazy<Uri>(() => new Uri(Parameters.Location));
        }

        public int                                          ID              { get; }
        public string                                       AccessToken     => Parameters.AccessToken;
        /// <summary>
        /// TLS server validation uses the process-wide ServicePointManager callback unless a
        /// subclass overrides this property.
        /// </summary>
        protected virtual
            RemoteCertificateValidationCallback
                                                            CertificateValidator => ServicePointManager.ServerCertificateValidationCallback;
        protected TcpClient                                 Client          { get; private set; }
        protected Stream                                    IO              { get; private set; }
        private WebSocketWriteFrameBuffer                   WriteBuffer     { get; }
        private WebSocketReadFrameBuffer                    ReadBuffer      { get; }
        private string                                      SecKey          { get; }
        public WebSocketConnectParameters                   Parameters      { get; }
        public WebSocketState                               State           { get; private set; }
        public bool                                         IsConnected     => State == WebSocketState.Open;
        /// <summary>
        /// A null collection and an empty one both count as no certificates.
        /// </summary>
        protected bool                                      HasCertificates => (Parameters.Certificates?.Count ?? 0) > 0;
        protected X509Certificate2                          SelectedClientCertificate { get; private set; }
        protected bool                                      IsClientAuthenticated { get; private set; }
        protected Exception                                 Error           { get; private set; }
        protected bool                                      WasDisposed     { get; private set; }
        protected Uri                                       URI             => _uri.Value;

        protected bool ShowIO       => ClassTrace.IsTraceEnabled(typeof(WebSocketClientIOTraceFlag));
        protected bool ShowLowIO    => ClassTrace.IsTraceEnabled(typeof(WebSocketClientLowIOTraceFlag));
        protected bool ShowSetup    => ClassTrace.IsTraceEnabled(typeof(WebSocketClientSetupTraceFlag));
        protected bool ShowErrors   => ShowIO || ClassTrace.IsTraceEnabled(typeof(WebSocketClientSetupTraceFlag));
        protected bool ShowSummary  => ShowSetup;

        public override string ToString() => GetType().Name + "(" + ID + ")";

        /// <summary>
        /// Both Trace overloads are conditional on DEBUG, so calls to them are left out of other
        /// builds, together with the evaluation of their arguments. Warning has no such attribute
        /// and logs in every build when its condition holds.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
            }
        }

        [Conditional("DEBUG")]
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposing only moves the state to Closed. SetState then fails queued frames, and
        /// OnEnterClosed runs Cleanup, so a socket that is already Closed is not cleaned up a
        /// second time here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!WasDisposed)
            {
                if (State != WebSocketState.Closed)
                {
                    SetState(WebSocketState.Closed);
                }
            }
        }

        /// <summary>
        /// The heartbeat timeout is cancelled first so its callback does not fire after the stream
        /// is gone. For TLS, IO is the SslStream wrapped around the client's network stream, and it
        /// is disposed before the client.
        /// </summary>
        protected virtual void Cleanup()
        {
            Timers.CancelTimeout(this);

            IO?.Dispose();
            Client?.Dispose();
            ReadBuffer.Dispose();
            WriteBuffer.Dispose();
        }

        /// <summary>
        /// A transition is applied only on an actual change, so calling this twice with Closed
        /// drains the queue and runs Cleanup once. Entering Connecting clears the certificate
        /// results of any earlier attempt, so the warning in ConnectAsync reflects only the current
        /// handshake.
        /// </summary>
        private void SetState(WebSocketState snew)
        {
            if (State != snew)
            {
                Trace(ShowLowIO, LogSeverity.debug, "M4556-13: WS STATE {0} => {1}.", State, snew);

                State = snew;

                switch (snew)
                {
                    case WebSocketState.Connecting:
                        SelectedClientCertificate = null;
                        IsClientAuthenticated = false;
                        break;
                    case WebSocketState.Open:
                        OnEnterOpen();
                        break;
                    case WebSocketState.Closed:
                        // Pending frames are dropped on close. Their Delivered tasks fail, so
                        // senders already waiting on them resume with the error.
                        lock (_sendqueue)
                        {
                            while (0 < _sendqueue.Count)
                            {
                                _sendqueue.Dequeue().SetFailed(new WebSocketException("E4557-03: web-socket client is closed."));
                            }
                        }
                        OnEnterClosed();
                        break;
                }
            }
        }

        private void OnEnterOpen()
        {
            if (ShowSummary)
            {
                Log.Create(LogSeverity.success).WithHeader("M4737-08: web-socket connection #" + ID + " to " + (URI.Host + ":" + URI.Port).Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " established.").Submit();
            }
        }

        /// <summary>
        /// A subclass overriding this must keep the Cleanup call, because in this class that call
        /// is what releases the socket and buffers. The log says failed rather than closed whenever
        /// a send or receive has recorded an Error.
        /// </summary>
        protected virtual void OnEnterClosed()
        {
            if (ShowSummary)
            {
                Log.Create(Error == null ? LogSeverity.debug : LogSeverity.warning).WithHeader("M4737-09: web-socket connection #" + ID + " to " + (URI.Host + ":" + URI.Port).Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " " + (Error == null ? "closed" : "failed") + ".").Submit();
            }
            Cleanup();
        }

        /// <summary>
        /// The locals own the socket and streams until transport setup succeeds. They are then
        /// moved into Client and IO and set to null, so the finally block disposes only what a
        /// failed attempt left behind. Any failure is reported to the communication monitor, logged
        /// when the monitor asks for it, and rethrown after pruning.
        /// </summary>
        public async Task ConnectAsync()
        {
            TcpClient   client = null;
            SslStream   sslstream = null;
            Stream      io = null;

            SetState(WebSocketState.Connecting);

            PerformanceEvent perfe = new PerformanceEvent("Communication.Client.WebSocket.Connect");

            try
            {
                Trace(ShowLowIO, LogSeverity.normal, "M4556-20: WS CONNECT #{0} initiated.", ID);

                Uri uri = new Uri(Parameters.Location);
                client = new TcpClient
                {
                    NoDelay = true,
                    SendTimeout = 5 * 1000,
                    ReceiveTimeout = 10 * 1000
                };

                // Task.WhenAny does not cancel the task that loses. When the 7-second delay wins,
                // a TimeoutException is thrown and the finally block disposes the client.
                Task connect  = client.ConnectAsync(uri.Host, uri.Port);
                Task timeout  = Task.Delay(TimeSpan.FromSeconds(7));
                await Task.WhenAny(connect, timeout);

                if (connect.IsCompleted)
                {
                    // A connect task that faulted carries its exception here; a successful one
                    // carries none, and control goes on to choose the stream.
                    Exception failure = connect.Exception;
                    if (failure != null)
                    {
                        throw new WebSocketException("E4641-01: web-socket connection failed:", failure.PruneToSignificant());
                    }
                }
                else
                {
                    throw new TimeoutException("E4639-05: web-socket connect timeout.");
                }

                io = client.GetStream();

                // http and ws keep the plain network stream, while https and wss wrap it in TLS
                // authenticated against the URI host. Any other scheme throws before the upgrade
                // request is written.
                switch (uri.Scheme)
                {
                    case "http":
                    case "ws":
                        break;
                    case "https":
                    case "wss":
                        sslstream = new SslStream(
                                        io, 
                                        false, 
                                        CertificateValidator, 
                                        SelectClientCertificate);

                        X509Certificate2Collection certs = null;

                        if (HasCertificates)
                        {
                            Trace(ShowLowIO, LogSeverity.debug, "M4556-30: WS CLIENT certificates specified.");
                            certs = new X509Certificate2Collection(Parameters.Certificates);
                        }

                        // The certificates are passed here and are also offered by
                        // SelectClientCertificate. The last argument turns off certificate
                        // revocation checking.
                        await sslstream.AuthenticateAsClientAsync(uri.Host, certs, false);

                        // IsMutuallyAuthenticated is true only when the server accepted a client
                        // certificate. CreateHttpUpgradeRequest then leaves out the factory token.
                        IsClientAuthenticated = sslstream.IsMutuallyAuthenticated;

                        if (!IsClientAuthenticated && SelectedClientCertificate != null)
                        {
                            Warning(true, "W4736-08: WS client certificate presented but not accepted.");
                        }
                        
                        Trace(ShowLowIO, LogSeverity.debug, "M4556-32: WS CLIENT SSL authenticated.");
                        io = sslstream;
                        break;
                    default:
                        throw new NotSupportedException("E4556-05: web-socket scheme " + uri.Scheme.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                }

                // From here on, Cleanup owns the socket and stream through these properties.
                Client = client;
                IO = io;
                client = null;
                sslstream = null;
                io = null;

                // The loop bound lets the request be sent at most twice. A true result from
                // ReadHttpUpgradeResponse exits at once, and a bad accept key throws out of the
                // loop.
                int retry = 0;

                do
                {
                    ArraySegment<byte> content = await CreateHttpUpgradeRequest();

                    await WriteIO(content);

                    bool success = await ReadHttpUpgradeResponse();

                    if (!success)
                    {
                        Trace(ShowErrors, "W4557-05: WS UPGRADE will retry request.");
                    }
                    else
                    {
                        break;
                    }
                }
                while (retry++ < 1);

                // Open is entered only after the accept key checks out. The heartbeat runs from
                // this point until the state changes.
                SetState(WebSocketState.Open);
                SchedulePongTimer();

                if (CommunicationMonitor.Report(CommunicationMonitorEventCode.Success, "WS", Parameters.Location, Parameters.UserName))
                {
                }

                perfe.AddEventKey("Communication.Client.WebSocket.Connect.Success");
            }
            catch (Exception error)
            {
                // The pruned exception is the one that is logged and thrown to the caller.
                error = error.PruneToSignificant();

                perfe.AddEventKey("Communication.Client.WebSocket.Connect.Failed");

                if (CommunicationMonitor.Report(CommunicationMonitorEventCode.ConnectionFailed, "WS", Parameters.Location, Parameters.UserName))
                {
                    Warning(ShowErrors, "W4923-12: WS connect " + Parameters.Location + " failed [" + error.GetType().Name + "]:",
                        error,
                        Log.GetStackTrace());
                }

                throw error.PreserveStackTrace();
            }
            finally
            {
                client?.Dispose();
                sslstream?.Dispose();
                io?.Dispose();

                perfe.Dispose();
            }
        }

        /// <summary>
        /// Each call becomes one frame. The task completes once SendFlush has written and flushed
        /// the frame, and it faults if the write fails or the socket closes while the frame is
        /// still queued. cancellationtoken is not consulted. Any failure is stored in Error, which
        /// makes the close log say failed.
        /// </summary>
        public async Task SendAsync(ArraySegment<byte> content, WebSocketMessageType messagetype, bool endofmessage, CancellationToken cancellationtoken)
        {
            Trace(ShowLowIO, LogSeverity.debug, "M4556-44: ####> SEND {0} bytes type [{1}] end-of-message[{2}].", content.Count, messagetype, endofmessage);

            try
            {
                CheckConnected();

                // A part that follows one sent with end-of-message false continues its message.
                var frame = new Frame(content, _continued ? WebSocketCode.Continuation : messagetype == WebSocketMessageType.Binary ? WebSocketCode.Binary : messagetype == WebSocketMessageType.Close ? WebSocketCode.Close : WebSocketCode.Text, endofmessage);
                // Example: sending Text with endofmessage false, then twice more with only the
                // last call true, gives the opcodes Text, Continuation, Continuation. The call
                // after that starts afresh with its own type, and MessageType Close maps to a
                // close frame.
                _continued = !endofmessage;
                      
                SendEnqueue(frame);

                await frame.Delivered;
            }
            catch (Exception error)
            {
                Warning(ShowErrors, "W4737-04: WSC <#### " + error.Message, error);
                Error = error.PruneToSignificant();
                throw;
            }
        }

        /// <summary>
        /// Returns data from at most one frame per call. Control frames met on the way are handled
        /// and skipped without returning, while a close frame's payload is returned with
        /// MessageType Close before the socket closes. Any exception, cancellation included, closes
        /// the socket before it is rethrown, so this instance cannot receive again afterwards.
        /// </summary>
        public async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationtoken)
        {
            byte[]                  iobuffer = null;
            WebSocketReceiveResult  result = new WebSocketReceiveResult();

            Trace(ShowLowIO, LogSeverity.debug, "M4556-43: < WAIT recving[{0}] ...", buffer.Count);

            CheckConnected();

            WebSocketFrameHeader frame;
            try
            {
                bool controlframe;

                do
                {
                    controlframe = false;

                    // Bytes are read in 8192-byte chunks until ReadBuffer holds a whole frame. If
                    // a frame is already complete from earlier bytes, such as those left over from
                    // the upgrade response, no read happens at all.
                    while (!ReadBuffer.IsFrameComplete)
                    {
                        if (WasDisposed || cancellationtoken.IsCancellationRequested)
                        {
                            throw new OperationCanceledException("E4931-02: web socket reading cancelled.");
                        }

                        if (iobuffer == null) iobuffer = new byte[8192];

                        int iobytes = await IO.ReadAsync(iobuffer, 0, iobuffer.Length, cancellationtoken);

                        if (0 < iobytes)
                        {
                            ReadBuffer.Write(iobuffer, 0, iobytes);
                        }
                        else
                        {
                            // A zero-byte read means the peer closed the TCP connection, so the
                            // exception is marked graceful to set it apart from other failures.
                            throw new WebSocketException(graceful: true, "E4555-11: web-socket network connection closed.");
                        }
                    }

                    frame = ReadBuffer.CurrentFrame;

                    // A ping is answered by queueing a pong with the same payload, and a pong is
                    // discarded. Codes not listed, Continuation among them, are dropped with a
                    // warning. In each of these cases the loop goes on to wait for the next frame.
                    switch (frame.Code)
                    {
                        case WebSocketCode.Text:
                        case WebSocketCode.Binary:
                            break;
                        default:
                            Warning(true, "W4556-14: WS client code " + frame.Code + " was ignored.");
                            ReadBuffer.ClearFrame();
                            controlframe = true;
                            break;
                        case WebSocketCode.Ping:
                            ReceivePing(frame);
                            controlframe = true;
                            break;
                        case WebSocketCode.Pong:
                            ReceivePong();
                            controlframe = true;
                            break;
                        case WebSocketCode.Close:
                            Warning(ShowLowIO, "W4556-13: WS close received.");
                            // The frame falls through to the read below, which returns its payload
                            // with MessageType Close; the socket is closed after that read.
                            break;
                    }
                }
                while (controlframe);

                {
                    // EndOfMessage comes from ReadBuffer.IsAtEof. While it is false the frame is
                    // not cleared, so the next call keeps reading the same frame from ReadBuffer.
                    result.Count = ReadBuffer.Read(buffer.Array, buffer.Offset, buffer.Count);
                    result.EndOfMessage = ReadBuffer.IsAtEof;
                    result.MessageType = frame.Code == WebSocketCode.Binary ? WebSocketMessageType.Binary : frame.Code == WebSocketCode.Close ? WebSocketMessageType.Close : WebSocketMessageType.Text;
                    if (ReadBuffer.IsAtEof)
                    {
                        ReadBuffer.ClearFrame();
                    }
                    // The close frame's payload is handed back first and only then is the socket
                    // torn down, so the caller sees MessageType Close. Any later call throws in
                    // CheckConnected because the state is Closed.
                    if (frame.Code == WebSocketCode.Close)
                    {
                        SetState(WebSocketState.Closed);
                    }

                    Trace(ShowLowIO, LogSeverity.debug, "M4556-15: < RECV  {0}/{1} eof[{2}] {3}", result.Count, buffer.Count, result.EndOfMessage, result.MessageType);
                }
            }
            catch (Exception error)
            {
                Warning(ShowErrors, "W4737-04: WSC ####> " + error.Message, error);
                Error = error.PruneToSignificant();

                // Disposal during a read is only traced, while other failures get a warning.
                // Either way the state becomes Closed, which fails queued sends and disposes the
                // stream.
                if (error is ObjectDisposedException)
                {
                    Trace(ShowSetup, LogSeverity.debug, "M4557-01: WS client is disposed.");
                }
                else
                {
                    Warning(ShowSetup, "W4557-01: WS client receive error [" + error.GetType().Name + "]:", error);
                }

                SetState(WebSocketState.Closed);
                throw error.PreserveStackTrace();
            }
            return result;
        }

        /// <summary>
        /// Builds the upgrade request, taking a bearer token from AccessToken first. Failing that,
        /// TokenFactory is awaited only when certificates were given but TLS did not authenticate
        /// the client. With no certificates at all, no token is sent even if a factory exists.
        /// </summary>
        private async Task<ArraySegment<byte>> CreateHttpUpgradeRequest()
        {
            string  token = null;

            NameValueCollection headers = new NameValueCollection()
            {
                ["Host"]                = URI.Authority,
                ["Connection"]          = "Upgrade",
                ["Upgrade"]             = "websocket",
                ["Sec-WebSocket-Key"]   = SecKey,
                ["Sec-WebSocket-Version"] = "13"
            };

            if (AccessToken != null)
            {
                Trace(ShowLowIO, LogSeverity.debug, "M4556-16: WS using given access-token for authorization.");
                token = AccessToken;
            }
            else if (!IsClientAuthenticated)
            {
                if (!HasCertificates)
                {
                    Trace(ShowLowIO, LogSeverity.debug, "M4556-33: WS no certificates and NO access-token for authorization.");
                }
                else if (Parameters.TokenFactory != null)
                {
                    Trace(ShowLowIO, LogSeverity.debug, "M4556-34: WS adding bearer access-token for authorization.");
                    token = await Parameters.TokenFactory();
                }
                else
                {
                    Trace(ShowLowIO, LogSeverity.debug, "M4556-37: WS NO access-token for authorization.");
                }
            }
            else
            {
                Trace(ShowLowIO, LogSeverity.debug, "M4556-42: WS using SSL client authentication; NO access-token for authorization.");
            }

            if (token != null)
            {
                headers["Authorization"] = "Bearer " + token;
            }

            // Encoding.ASCII writes no byte-order mark, so the buffer starts with the request
            // line. The result has the form GET /chat?x=1 HTTP/1.1, then one Name: value line per
            // header, each ending in CR LF, then an empty line.
            using (MemoryStream       buffer = new MemoryStream())
            using (StreamWriter writer = new StreamWriter(buffer, Encoding.ASCII))
            {
                writer.NewLine = "\r\n";

                writer.WriteLine("GET " + URI.PathAndQuery + " HTTP/1.1");

                // Headers keep their insertion order, so Authorization, when present, comes last.
                foreach (string key in headers.Keys)
                {
                    writer.WriteLine(key + ": " + headers[key]);
                }

                writer.WriteLine();

                writer.Flush();

                byte[] data = buffer.ToArray();

                return new ArraySegment<byte>(data);
            }
        }

        /// <summary>
        /// Reads until the received bytes hold a full response head, then parses its status and
        /// headers and verifies the accept key. Bytes after the head may already belong to the
        /// first WebSocket frame, so they go to ReadBuffer for ReceiveAsync. A closed connection or
        /// a head that cannot be parsed throws.
        /// </summary>
        private async Task<bool> ReadHttpUpgradeResponse()
        {
            const int       BufferSize  = 4096;
            byte[]          iobuffer    = new byte[BufferSize];
            bool            result      = true;
            int             offset      = 0;
            // Each header line becomes one capture of the header group. ParseHeaders keeps only
            // the captures that hold a colon-separated name and value.
            Regex           rxheader    = new Regex(@"HTTP/1.\d\s+(?<status>[0-9]{3})\s+(?<message>.*)(?<header>.*\r\n)+\r\n");

            do
            {
                int bytes = await IO.ReadAsync(iobuffer, offset, BufferSize - offset);

                if (0 < bytes)
                {
                    offset += bytes;
                    string responsetext = ReadHttpResponseHeader(iobuffer, 0, offset);

                    if (responsetext != null)
                    {
                        Match match = rxheader.Match(responsetext);

                        if (match.Success)
                        {
                            // Status 401 is handled only when no AccessToken was configured, and
                            // then it throws. Every other status goes on to the accept key check,
                            // which throws unless the server sent a matching key.
                            HttpStatusCode httpstatus = (HttpStatusCode)int.Parse(match.Groups["status"].Value);
                            NameValueCollection headers = ParseHeaders(match.Groups["header"].Captures.Cast<Capture>().Select(c => c.Value));

                            switch (httpstatus)
                            {
                                case HttpStatusCode.Unauthorized:
                                    if (AccessToken == null)
                                    {
                                        throw new WebSocketException("E4735-26: TODO: request access-token.");
                                    }
                                    break;
                            }

                            CheckSecAccept(headers);

                            // Under ASCII, responsetext has one character per byte, so its length
                            // is the byte size of the head. Example: with 129 bytes read and a
                            // 120-byte head, bytes 120 to 128 (9 bytes) go to ReadBuffer.
                            int remainder = responsetext.Length;
                            ReadBuffer.Write(iobuffer, remainder, offset - remainder);
                            break;
                        }
                        else
                        {
                            throw new WebSocketException("E4555-13: parsing HTTP response failed.");
                        }
                    }
                }
                else
                {
                    throw new WebSocketException(graceful: false, message: "E4555-12: web-socket network connection closed.");
                }
            }
            while (offset <= BufferSize);
            
            return result;
        }

        /// <summary>
        /// Returns null both for a null argument, which is what a missing header gives, and for
        /// text that is not valid base64. The caller therefore needs one check for both cases.
        /// </summary>
        private byte[] TryDecodeBase64String(string argument)
        {
            byte[] result;
            try
            {
                result = Convert.FromBase64String(argument);
            }
            catch (Exception)
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// The server must return the base64 SHA-1 of this client's key joined with the fixed GUID.
        /// Decoding the header and comparing the raw bytes keeps the check independent of how the
        /// base64 text is formatted.
        /// </summary>
        private void CheckSecAccept(NameValueCollection headers)
        {
            Trace(ShowLowIO, LogSeverity.debug, "M4556-39: < HDR-Sec {0} => [{1}]", "Sec-WebSocket-Accept", headers["Sec-WebSocket-Accept"]);

            const string    HeaderName  = "Sec-WebSocket-Accept";
            string          hdrsrce     = SecKey + WebSocketConstants.StaticUUID;
            byte[]          hdrbytes    = TryDecodeBase64String(headers[HeaderName]);

            if (hdrbytes != null)
            {
                byte[] srcebytes = hdrsrce.ToUTF8().ToSHA1();
                if (ByteArrayComparer.CompareS(hdrbytes, srcebytes) != 0)
                {
                    throw new WebSocketException("E4556-02: web-socket header " + HeaderName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was invalid.");
                }
            }
            else
            {
                throw new WebSocketException("E4556-01: web-socket header " + HeaderName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was missing or malformed.");
            }
        }

        /// <summary>
        /// Each line is split at its first colon only, so a value that contains colons stays whole,
        /// and both sides are trimmed. A line with nothing after the colon yields one part and is
        /// skipped. A repeated name keeps its last value.
        /// </summary>
        private NameValueCollection ParseHeaders(IEnumerable<string> enumerable)
        {
            NameValueCollection result = new NameValueCollection();

            foreach (string header in enumerable)
            {
                string[] parts = header.Split(new[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();

                if (parts.Length == 2)
                {
                    result[parts[0]] = parts[1];
                    Trace(ShowLowIO, LogSeverity.debug, "M4556-41: HDR   [{0,32}] = [{1}].", parts[0], parts[1]);
                }
            }

            return result;
        }

        /// <summary>
        /// Scans for CR LF CR LF using a countdown: mark is the number of terminator bytes still
        /// needed. It drops on the expected byte and resets to 4 on any other. Example: for
        /// ...OK\r\n\r\n the last four bytes take mark from 4 through 3, 2 and 1 to 0, and index
        /// ends just past the final LF, so the returned text includes the blank line. A null result
        /// means the terminator has not arrived yet.
        /// </summary>
        private string ReadHttpResponseHeader(byte[] buffer, int offset, int count)
        {
            int mark = 4;

            int index = 0;

            for (; index < count && 0 < mark; index++)
            {
                byte c = buffer[offset + index];

                switch (mark)
                {
                    case 4:
                    case 2:
                        if (c == 0x0D) mark--; else mark = 4;
                        break;
                    case 3:
                    case 1:
                        if (c == 0x0A) mark--; else mark = 4;
                        break;
                }
            }

            Trace(ShowLowIO, LogSeverity.debug, "M4556-38: < RECV HTTP complete?[{0}] length[{1}]", (mark == 0), index);
            return (mark == 0) ? Encoding.ASCII.GetString(buffer, offset, index) : null;
        }

        /// <summary>
        /// SslStream calls this during the handshake. Every configured certificate is added to the
        /// offered collection, and the first is returned. It is also stored in
        /// SelectedClientCertificate so ConnectAsync can warn if the server did not accept it. With
        /// no certificates the method returns null.
        /// </summary>
        private X509Certificate SelectClientCertificate(
            Object                  sender, 
            String                  targetHost, 
            X509CertificateCollection localCertificates, 
            X509Certificate         remoteCertificate, 
            String[]                acceptableIssuers)
        {
            X509Certificate2 result = null;

            X509Certificate2Collection selection = Parameters.Certificates;

            if (selection != null)
            {
                for (int i = 0; i < selection.Count; i++)
                {
                    localCertificates.Add(selection[i]);

                    if (i == 0)
                    {
                        result = selection[i];
                        SelectedClientCertificate = result;
                    }
                }
            }

            Trace(result == null && ShowSetup, LogSeverity.debug, "M4556-32: WS CLIENT certificate selected? [{0}].", result != null);

            return result;
        }

        /// <summary>
        /// The payload length is cast to int to size the copy. The echoing pong is queued rather
        /// than awaited, so the receive loop does not wait on the write.
        /// </summary>
        private void ReceivePing(WebSocketFrameHeader frame)
        {
            byte[] buffer = new byte[(int)frame.PayloadLength];

            ReadBuffer.Read(buffer, 0, buffer.Length);
            ReadBuffer.ClearFrame();

            SendPong(buffer);
        }

        private void ReceivePong()
        {
            ReadBuffer.ClearFrame();
        }

        /// <summary>
        /// With no argument the pong is empty, which is the form the heartbeat sends.
        /// </summary>
        private void SendPong(byte[] payload = null)
        {
            payload = payload ?? new byte[0];

            var frame = new Frame(new ArraySegment<byte>(payload), WebSocketCode.Pong, endofmessage: true);
            
            SendEnqueue(frame);
        }

        /// <summary>
        /// One scheduler is shared by all instances and keyed by instance, which is why Cleanup
        /// cancels with this.
        /// </summary>
        private static TimerScheduler Timers = new TimerScheduler();

        /// <summary>
        /// Each firing sends an empty pong and schedules the next one. The chain stops at the first
        /// firing after the state leaves Open, and Cleanup also cancels the pending firing.
        /// </summary>
        private void SchedulePongTimer()
        {
            Timers.SetTimeout(this, 5, () =>
            {
                if (State == WebSocketState.Open)
                {
                    SendPong();
                    SchedulePongTimer();
                }
            });
        }

        private readonly Queue<Frame> _sendqueue;
        /// <summary>
        /// True while a SendFlush loop owns the stream; it is read and changed only under the queue
        /// lock.
        /// </summary>
        private bool _sending;
        /// <summary>
        /// Records whether the last SendAsync left a message open, which decides whether the next
        /// frame is a continuation.
        /// </summary>
        private bool _continued;

        private void SendEnqueue(Frame frame)
        {
            bool sendflush;
            lock (_sendqueue)
            {
                // Only the enqueue that finds no writer at work starts a flush, so a single writer
                // drains the queue in order. A frame added while the last one is being written is
                // picked up by that same loop (the TLS stream refuses a nested write: a heartbeat
                // pong then failed the request written beside it).
                sendflush = !_sending;
                _sending = true;
                _sendqueue.Enqueue(frame);
            }

            if (sendflush)
            {
                SendFlush();
            }
        }

        /// <summary>
        /// Returns null when the queue is empty and clears _sending inside the same lock. An
        /// enqueue that races with the writer's exit is therefore either picked up by that writer
        /// or finds _sending false and starts its own.
        /// </summary>
        private Frame SendDequeue()
        {
            Frame result = null;
            lock (_sendqueue)
            {
                if (0 < _sendqueue.Count)
                {
                    result = _sendqueue.Dequeue();
                }
                else
                {
                    // The writer stops with the queue empty; the next enqueue starts a new one.
                    _sending = false;
                }
            }
            return result;
        }

        /// <summary>
        /// This method is async void, so the caller gets no task, and every write failure is routed
        /// into the frame's Delivered task instead. The loop ends when the queue is empty or the
        /// state leaves Open; SetState fails any frames left behind on close.
        /// </summary>
        private async void SendFlush()
        {
            while (State == WebSocketState.Open)
            {
                Frame frame = SendDequeue();
                if (frame != null)
                {
                    try
                    {
                        var content = frame.Content;
                        WriteBuffer.Write(content.Array, content.Offset, content.Count);
                        ArraySegment<byte> pdu = WriteBuffer.PrepareToSend(frame.MessageType, frame.EndOfMessage);
                        await WriteIO(pdu);
                        frame.SetDelivered();
                    }
                    catch (Exception error)
                    {
                        frame.SetFailed(error);
                    }
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Pairs a queued payload with a completion source. Delivered finishes when SendFlush
        /// writes the payload, and faults when the write throws or the socket closes while the
        /// frame is still queued.
        /// </summary>
        private class Frame
        {
            private readonly TaskCompletionSource<int>  _completion;

            public ArraySegment<byte>   Content { get; }
            public WebSocketCode        MessageType { get; }
            public bool                 EndOfMessage { get; }
            public Task                 Delivered   => _completion.Task;

            public Frame(ArraySegment<byte> content, WebSocketCode messagetype, bool endofmessage)
            {
                Content = content;
                MessageType = messagetype;
                EndOfMessage = endofmessage;
                _completion = new TaskCompletionSource<int>();
            }
            public void SetDelivered()                              => _completion.SetResult(0);
            public void SetFailed(Exception error)                  => _completion.SetException(error);
        }

        /// <summary>
        /// Connecting is allowed so the handshake can write through WriteIO before the state
        /// becomes Open. In Open, the TcpClient's Connected flag is checked, and a lost connection
        /// closes the socket before throwing. Every other state throws at once.
        /// </summary>
        private void CheckConnected()
        {
            switch (State)
            {
                case WebSocketState.Open:
                    if (!this.Client.Connected)
                    {
                        Trace(ShowSetup, LogSeverity.debug, "M4557-02: WSC::CheckConnected NOT CONNECTED.");
                        SetState(WebSocketState.Closed);
                        throw new WebSocketException("E4557-02: web-socket client is not connected.");
                    }
                    else
                    {
                        Trace(ShowLowIO, LogSeverity.debug, "M4557-04: WSC CONNECTED OKAY.");
                    }
                    break;
                case WebSocketState.Connecting:
                    break;
                default:
                    Trace(ShowSetup, LogSeverity.debug, "M4557-03: WSC {0} state.", State);
                    throw new WebSocketException("E4557-03: web-socket client is closed.");
            }
        }

        /// <summary>
        /// The state check runs before every write, so a write after close fails with a
        /// WebSocketException instead of using a disposed stream. Each write is flushed straight
        /// away.
        /// </summary>
        private async Task WriteIO(ArraySegment<byte> frame)
        {
            CheckConnected();
            Trace(ShowLowIO, LogSeverity.debug, "M4556-15: -> XMIT  {0}", frame.Count);

            await IO.WriteAsync(frame.Array, frame.Offset, frame.Count);
            await IO.FlushAsync();
        }

        private readonly Lazy<Uri>  _uri;
        private static int          _idseed;
    }
}
