using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

using Communication.Client.WebSocket;
using Communication.Server.HTTP;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.WebSockets;

using Xunit;

namespace Security.Tests.Communication
{
    public class WebSocketTests
    {
        /// <summary>
        /// Upgrades the request (as CHAT_GET does) and hands the connection to an echo service.
        /// </summary>
        private class UpgradeHandler : global::Communication.Interfaces.IHttpHandler
        {
            private readonly Func<IRawSocketService> _service;

            public UpgradeHandler(Func<IRawSocketService> service = null) { _service = service ?? (() => new EchoService()); }

            public bool IsReusable => true;

            public void ProcessRequest(HttpContextBase context)
            {
                var connect = context.ConnectExtract();
                Assert.True(connect.IsValid);
                ((IRawSocketContext)context).SwitchToRawMode(_service());
                context.ConnectConfirm(connect);
            }
        }

        /// <summary>
        /// Answers one text frame with its content in upper case.
        /// </summary>
        private class EchoService : IRawSocketService
        {
            public event EventHandler Closed;

            public void Start(IRawSocketContext context, object rsparam)
            {
                Task.Run(async () =>
                {
                    var ws = new WebSocketProtocol(context);
                    var frame = await ws.WaitForFrame();
                    var buffer = new byte[frame.PayloadLength];
                    var count = await ws.ReadAsync(buffer, 0, buffer.Length);
                    var answer = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(buffer, 0, count).ToUpperInvariant());
                    await ws.WriteAsync(answer, 0, answer.Length);
                    await ws.FlushAsync();
                });
            }

            public void Stop(IRawSocketContext context) => Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads a message of a known length in reads of three bytes, and answers it in upper case.
        /// </summary>
        private class PieceReadingService : IRawSocketService
        {
            private readonly int _length;

            public PieceReadingService(int length) { _length = length; }

            public event EventHandler Closed;

            public void Start(IRawSocketContext context, object rsparam)
            {
                Task.Run(async () =>
                {
                    var ws = new WebSocketProtocol(context);
                    await ws.WaitForFrame();
                    var buffer = new byte[_length];
                    for (int n = 0; n < _length;) n += await ws.ReadAsync(buffer, n, Math.Min(3, _length - n));
                    var answer = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(buffer).ToUpperInvariant());
                    await ws.WriteAsync(answer, 0, answer.Length);
                    await ws.FlushAsync();
                });
            }

            public void Stop(IRawSocketContext context) => Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Waits for a frame as the chat's notification service does, and ends when the wait fails.
        /// </summary>
        private class FrameWaitService : IRawSocketService
        {
            public event EventHandler Closed;

            public bool Started;

            public void Start(IRawSocketContext context, object rsparam)
            {
                Started = true;
                new WebSocketProtocol(context).WaitForFrame().ContinueWith(t => Closed?.Invoke(this, EventArgs.Empty));
            }

            public void Stop(IRawSocketContext context) { }
        }

        /// <summary>
        /// Sends an upgrade request with the RFC 6455 sample key and reads the answer's header.
        /// </summary>
        private static string Upgrade(Stream s, string path)
        {
            var request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: x\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
            s.Write(request, 0, request.Length);
            var header = new StringBuilder();
            while (!header.ToString().EndsWith("\r\n\r\n")) header.Append((char)s.ReadByte());
            return header.ToString();
        }

        [Fact]
        public void AClientThatGoesAwayEndsTheFrameWaitAndTheConnection()
        {
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", new UpgradeHandler(() => new FrameWaitService()));

                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, server.Port);
                    Upgrade(client.GetStream(), "/");
                    Assert.Equal(1, server.ConnectionCount);
                }

                var until = DateTime.UtcNow.AddSeconds(20);
                while (server.ConnectionCount != 0 && DateTime.UtcNow < until) Thread.Sleep(50);
                Assert.Equal(0, server.ConnectionCount);
            }
        }

        [Fact]
        public void AClosingHandshakeIsAnsweredWithACloseFrame()
        {
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", new UpgradeHandler(() => new FrameWaitService()));

                using (var client = new TcpClient())
                {
                    client.ReceiveTimeout = 30000;
                    client.Connect(IPAddress.Loopback, server.Port);
                    var s = client.GetStream();
                    Upgrade(s, "/");

                    // A masked close frame with status 1000 (RFC 6455 5.5.1).
                    var mask = new byte[] { 1, 2, 3, 4 };
                    var frame = new byte[] { 0x88, 0x82 }.Concat(mask).Concat(new byte[] { 0x03 ^ 1, 0xe8 ^ 2 }).ToArray();
                    s.Write(frame, 0, frame.Length);

                    Assert.Equal(new byte[] { 0x88, 2, 0x03, 0xe8 }, new[] { s.ReadByte(), s.ReadByte(), s.ReadByte(), s.ReadByte() }.Select(b => (byte)b).ToArray());
                }
            }
        }

        /// <summary>
        /// Hands the connection to a service, then fails before confirming the upgrade.
        /// </summary>
        private class FailingUpgradeHandler : global::Communication.Interfaces.IHttpHandler
        {
            public readonly FrameWaitService Service = new FrameWaitService();

            public bool IsReusable => true;

            public void ProcessRequest(HttpContextBase context)
            {
                ((IRawSocketContext)context).SwitchToRawMode(Service);
                throw new InvalidOperationException("no upgrade");
            }
        }

        [Fact]
        public void AnUpgradeThatFailsIsAnsweredWithItsErrorAndClosedWithoutRawMode()
        {
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                var handler = new FailingUpgradeHandler();
                server.AddHandlerMapping("/", handler);

                using (var client = new TcpClient())
                {
                    client.ReceiveTimeout = 15000;
                    client.Connect(IPAddress.Loopback, server.Port);
                    var s = client.GetStream();
                    Assert.StartsWith("HTTP/1.1 500 ", Upgrade(s, "/"));

                    var until = DateTime.UtcNow.AddSeconds(15);
                    while (server.ConnectionCount != 0 && DateTime.UtcNow < until) Thread.Sleep(50);
                    Assert.Equal(0, server.ConnectionCount);
                    Assert.False(handler.Service.Started);
                }
            }
        }

        [Fact]
        public void UpgradeAnswersTheAcceptKeyAndFramesGoBothWays()
        {
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/ws", new UpgradeHandler());

                using (var client = new TcpClient())
                {
                    client.ReceiveTimeout = 30000;
                    client.Connect(IPAddress.Loopback, server.Port);
                    var s = client.GetStream();

                    var header = Upgrade(s, "/ws");
                    Assert.StartsWith("HTTP/1.1 101 ", header);
                    Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", header);

                    // A masked client text frame "hello" (RFC 6455 5.7).
                    var frame = ClientFrame(0x81, "hello");
                    s.Write(frame, 0, frame.Length);

                    Assert.Equal(0x81, s.ReadByte());
                    var length = s.ReadByte();
                    var answer = new byte[length];
                    for (int n = 0; n < length;) n += s.Read(answer, n, length - n);
                    Assert.Equal("HELLO", Encoding.ASCII.GetString(answer));
                }
            }
        }

        /// <summary>A masked client frame: final or not, text or continuation (RFC 6455 5.2).</summary>
        private static byte[] ClientFrame(byte first, string text)
        {
            var mask = new byte[] { 0x37, 0xfa, 0x21, 0x3d };
            var payload = Encoding.ASCII.GetBytes(text).Select((b, i) => (byte)(b ^ mask[i % 4]));
            return new byte[] { first, (byte)(0x80 | text.Length) }.Concat(mask).Concat(payload).ToArray();
        }

        /// <summary>
        /// Sends through send, to a service that reads an 11-byte message in pieces, and gives its
        /// answer.
        /// </summary>
        private static string AnswerOfPieceReader(Action<Stream> send)
        {
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", new UpgradeHandler(() => new PieceReadingService(11)));

                using (var client = new TcpClient())
                {
                    client.ReceiveTimeout = 15000;
                    client.Connect(IPAddress.Loopback, server.Port);
                    var s = client.GetStream();
                    Upgrade(s, "/");
                    send(s);

                    Assert.Equal(0x81, s.ReadByte());
                    var length = s.ReadByte();
                    var answer = new byte[length];
                    for (int n = 0; n < length;) n += s.Read(answer, n, length - n);
                    return Encoding.ASCII.GetString(answer);
                }
            }
        }

        [Fact]
        public void AFragmentLargerThanTheReadIsReadInPieces()
        {
            // "hello" in a non-final text frame, " world" in the final continuation
            var frames = ClientFrame(0x01, "hello").Concat(ClientFrame(0x80, " world")).ToArray();
            Assert.Equal("HELLO WORLD", AnswerOfPieceReader(s => s.Write(frames, 0, frames.Length)));
        }

        [Fact]
        public void AContinuationThatArrivesLaterCompletesTheMessage()
        {
            var first = ClientFrame(0x01, "hello");
            var last = ClientFrame(0x80, " world");
            Assert.Equal("HELLO WORLD", AnswerOfPieceReader(s =>
            {
                s.Write(first, 0, first.Length);
                Thread.Sleep(500);
                s.Write(last, 0, last.Length);
            }));
        }

        /// <summary>
        /// A connection whose stream refuses a write while another one is under way, as Mono's TLS
        /// stream does ("Invalid nested call"); its first write lasts until the test ends it, and the
        /// ping timer is the test's to fire.
        /// </summary>
        private class HeldConnection : Stream, IRawSocketContext
        {
            public readonly TaskCompletionSource<int> FirstWrite = new TaskCompletionSource<int>();
            public readonly List<byte> Written = new List<byte>();
            public Action Ping;
            private Task _pending;

            public int ID => 1;
            public Stream Socket => this;
            public bool IsConnected => true;
            public void SwitchToRawMode(IRawSocketService service, object rsparam = null) { }
            public void SetTimeout(object key, double timeout, Action action) => Ping = action;
            public void ClearTimeout(object key) { }
            public void ExtendSession() { }

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                lock (Written)
                {
                    if (_pending != null && !_pending.IsCompleted) return Task.FromException(new InvalidOperationException("Invalid nested call."));
                    Written.AddRange(buffer.Skip(offset).Take(count));
                    return _pending = _pending == null ? FirstWrite.Task : Task.CompletedTask;
                }
            }

            public override void Write(byte[] buffer, int offset, int count) { lock (Written) Written.AddRange(buffer.Skip(offset).Take(count)); }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        [Fact]
        public void APingDueWhileAnAnswerIsWrittenGoesOutAfterIt()
        {
            var connection = new HeldConnection();
            var ws = new WebSocketProtocol(connection);
            var closed = false;
            ws.Closed += (sender, args) => closed = true;

            var answer = Encoding.ASCII.GetBytes("answer");
            ws.Write(answer, 0, answer.Length);
            var flush = ws.FlushAsync();
            Assert.True(SpinWait.SpinUntil(() => { lock (connection.Written) return connection.Written.Count > 0; }, 10000));

            // the ping comes while the answer is still being written
            connection.Ping();
            Thread.Sleep(500);
            connection.FirstWrite.SetResult(0);
            Assert.True(flush.Wait(10000));

            Assert.True(SpinWait.SpinUntil(() => { lock (connection.Written) return connection.Written.Count == 2 + answer.Length + 2 || closed; }, 10000));
            Assert.False(closed);
            Assert.Equal(new byte[] { 0x81, 6 }.Concat(answer).Concat(new byte[] { 0x89, 0 }), connection.Written);
        }

        /// <summary>A client that accepts the test server's self-signed certificate.</summary>
        private class TrustingClient : ClientWebSocket
        {
            public TrustingClient(string location) : base(new WebSocketConnectParameters { Location = location }) { }

            protected override System.Net.Security.RemoteCertificateValidationCallback CertificateValidator => (sender, certificate, chain, errors) => true;
        }

        /// <summary>Reads every frame it is sent, and counts them.</summary>
        private class CountingService : IRawSocketService
        {
            public event EventHandler Closed;

            public int Frames;

            public void Start(IRawSocketContext context, object rsparam)
            {
                Task.Run(async () =>
                {
                    var ws = new WebSocketProtocol(context);
                    var buffer = new byte[1 << 16];
                    while (true)
                    {
                        var frame = await ws.WaitForFrame();
                        for (long n = 0; n < frame.PayloadLength;) n += await ws.ReadAsync(buffer, 0, buffer.Length);
                        Interlocked.Increment(ref Frames);
                    }
                });
            }

            public void Stop(IRawSocketContext context) => Closed?.Invoke(this, EventArgs.Empty);
        }

        [Fact]
        public void AFrameSentWhileALargeOneIsStillWrittenOverTlsFollowsIt()
        {
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0, ServerCertificate = HttpsServerTests.Certificate() })
            {
                server.Start();
                var service = new CountingService();
                server.AddHandlerMapping("/", new UpgradeHandler(() => service));

                using (var ws = new TrustingClient("https://127.0.0.1:" + server.Port + "/"))
                {
                    Assert.True(ws.ConnectAsync().Wait(15000));
                    // the second frame comes while the first is still written (as a heartbeat pong beside a request)
                    var large = ws.SendAsync(new ArraySegment<byte>(new byte[8 << 20]), System.Net.WebSockets.WebSocketMessageType.Binary, true, CancellationToken.None);
                    var small = ws.SendAsync(new ArraySegment<byte>(new byte[] { 1 }), System.Net.WebSockets.WebSocketMessageType.Binary, true, CancellationToken.None);
                    Assert.True(Task.WhenAll(large, small).Wait(60000));
                    Assert.True(SpinWait.SpinUntil(() => service.Frames == 2, 30000));
                }
            }
        }

        /// <summary>Reads one frame, then closes with status 1000 and a reason.</summary>
        private class ClosingService : IRawSocketService
        {
            public event EventHandler Closed;

            public void Start(IRawSocketContext context, object rsparam)
            {
                Task.Run(async () =>
                {
                    var ws = new WebSocketProtocol(context);
                    var frame = await ws.WaitForFrame();
                    await ws.ReadAsync(new byte[frame.PayloadLength], 0, (int)frame.PayloadLength);
                    ws.Close(1000, "bye");
                });
            }

            public void Stop(IRawSocketContext context) => Closed?.Invoke(this, EventArgs.Empty);
        }

        [Fact]
        public void ClientWebSocketReturnsTheServersClosePayload()
        {
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", new UpgradeHandler(() => new ClosingService()));

                using (var ws = new ClientWebSocket(new WebSocketConnectParameters { Location = "ws://127.0.0.1:" + server.Port + "/" }))
                {
                    Assert.True(ws.ConnectAsync().Wait(15000));
                    Assert.True(ws.SendAsync(new ArraySegment<byte>(new byte[] { 1 }), System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None).Wait(30000));

                    var buffer = new byte[64];
                    var receive = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    Assert.True(receive.Wait(30000));
                    Assert.Equal(System.Net.WebSockets.WebSocketMessageType.Close, receive.Result.MessageType);
                    Assert.Equal(new byte[] { 0x03, 0xe8 }.Concat(Encoding.UTF8.GetBytes("bye")), buffer.Take(receive.Result.Count));
                    Assert.Equal(System.Net.WebSockets.WebSocketState.Closed, ws.State);
                }
            }
        }

        [Fact]
        public void ClientWebSocketTalksToTheServer()
        {
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                // The client asks for its location's path, here "/".
                server.AddHandlerMapping("/", new UpgradeHandler());

                using (var ws = new ClientWebSocket(new WebSocketConnectParameters { Location = "ws://127.0.0.1:" + server.Port + "/" }))
                {
                    Assert.True(ws.ConnectAsync().Wait(15000)); // longer than the client's own 7 s connect timeout
                    var hello = Encoding.UTF8.GetBytes("hello");
                    Assert.True(ws.SendAsync(new ArraySegment<byte>(hello), System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None).Wait(30000));

                    var buffer = new byte[64];
                    var receive = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    Assert.True(receive.Wait(30000));
                    Assert.Equal(System.Net.WebSockets.WebSocketMessageType.Text, receive.Result.MessageType);
                    Assert.Equal("HELLO", Encoding.UTF8.GetString(buffer, 0, receive.Result.Count));
                }
            }
        }

        /// <summary>
        /// Answers the client's upgrade request on a plain socket and gives the request's header;
        /// after that the peer reads only what the test reads.
        /// </summary>
        private static TcpClient AcceptUpgrade(TcpListener listener, out string request)
        {
            var peer = listener.AcceptTcpClient();
            peer.ReceiveTimeout = 30000;
            var s = peer.GetStream();
            var header = new StringBuilder();
            for (int c; !header.ToString().EndsWith("\r\n\r\n") && (c = s.ReadByte()) >= 0;) header.Append((char)c);
            request = header.ToString();
            var key = request.Split(new[] { "\r\n" }, StringSplitOptions.None).First(l => l.StartsWith("Sec-WebSocket-Key: ")).Substring(19);
            var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var answer = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            s.Write(answer, 0, answer.Length);
            return peer;
        }

        [Fact]
        public void ClientWebSocketFailsTheSendsStillPendingWhenItIsClosed()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var ws = new ClientWebSocket(new WebSocketConnectParameters { Location = "ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" }))
                {
                    var connect = ws.ConnectAsync();
                    using (AcceptUpgrade(listener, out _))
                    {
                        Assert.True(connect.Wait(15000));
                        // the peer reads nothing, so the large frame is still being written when the small one is queued
                        var large = ws.SendAsync(new ArraySegment<byte>(new byte[64 << 20]), System.Net.WebSockets.WebSocketMessageType.Binary, true, CancellationToken.None);
                        var small = ws.SendAsync(new ArraySegment<byte>(new byte[] { 1 }), System.Net.WebSockets.WebSocketMessageType.Binary, true, CancellationToken.None);
                        ws.Dispose();

                        Assert.True(SpinWait.SpinUntil(() => large.IsCompleted && small.IsCompleted, 30000));
                        Assert.True(small.IsFaulted);
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ClientWebSocketAsksForItsLocationsPathWithHostAndVersion()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                using (var ws = new ClientWebSocket(new WebSocketConnectParameters { Location = "ws://127.0.0.1:" + port + "/cube/ws?d=1" }))
                {
                    var connect = ws.ConnectAsync();
                    using (AcceptUpgrade(listener, out var request))
                    {
                        Assert.True(connect.Wait(15000));
                        Assert.StartsWith("GET /cube/ws?d=1 HTTP/1.1\r\n", request);
                        Assert.Contains("\r\nHost: 127.0.0.1:" + port + "\r\n", request);
                        Assert.Contains("\r\nSec-WebSocket-Version: 13\r\n", request);
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>Reads the next short client frame that is no heartbeat pong: its first byte and its unmasked text.</summary>
        private static Tuple<byte, string> ReadFrame(Stream s)
        {
            while (true)
            {
                var first = (byte)s.ReadByte();
                var data = new byte[4 + (s.ReadByte() & 0x7f)];
                for (int n = 0, r; n < data.Length; n += r) if ((r = s.Read(data, n, data.Length - n)) <= 0) throw new EndOfStreamException();
                if ((first & 0x0f) != 0x0a) return Tuple.Create(first, Encoding.ASCII.GetString(data.Skip(4).Select((b, i) => (byte)(b ^ data[i % 4])).ToArray()));
            }
        }

        [Fact]
        public void ClientWebSocketSendsAMessageInPartsAsFragments()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var ws = new ClientWebSocket(new WebSocketConnectParameters { Location = "ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" }))
                {
                    var connect = ws.ConnectAsync();
                    using (var peer = AcceptUpgrade(listener, out _))
                    {
                        Assert.True(connect.Wait(15000));
                        Assert.True(ws.SendAsync(new ArraySegment<byte>(Encoding.ASCII.GetBytes("hel")), System.Net.WebSockets.WebSocketMessageType.Text, false, CancellationToken.None).Wait(30000));
                        Assert.True(ws.SendAsync(new ArraySegment<byte>(Encoding.ASCII.GetBytes("lo")), System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None).Wait(30000));

                        // the first part has FIN clear and the text code, the last FIN and the continuation code (RFC 6455 5.4)
                        var s = peer.GetStream();
                        Assert.Equal(Tuple.Create((byte)0x01, "hel"), ReadFrame(s));
                        Assert.Equal(Tuple.Create((byte)0x80, "lo"), ReadFrame(s));
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
