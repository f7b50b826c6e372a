using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

using Common.Implementation;

using Communication.Interfaces;
using Communication.Server.HTTP;

using Xunit;

namespace Security.Tests.Communication
{
    public class HttpServerTests : IDisposable
    {
        /// <summary>
        /// Answers with the method, the path and the body it received.
        /// </summary>
        private class EchoHandler : global::Communication.Interfaces.IHttpHandler
        {
            public bool IsReusable => true;

            public void ProcessRequest(HttpContextBase context)
            {
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.ContentType = "text/plain";
                context.Response.Write(context.Request.HttpMethod + " " + context.Request.Path + " " + body);
            }
        }

        private readonly HttpServer _server;

        public HttpServerTests()
        {
            _server = new HttpServer { Address = IPAddress.Loopback, Port = 0 };
            _server.Start();
            _server.AddHandlerMapping("/echo", new EchoHandler());
        }

        public void Dispose() => _server.Dispose();

        private TcpClient Connect()
        {
            var client = new TcpClient();
            client.ReceiveTimeout = 30000;
            client.Connect(IPAddress.Loopback, _server.Port);
            return client;
        }

        private static void Send(TcpClient client, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads one response: the status line, and the body by its Content-Length.
        /// </summary>
        private static (int status, string body) Receive(TcpClient client)
        {
            var s = client.GetStream();
            var header = new StringBuilder();
            while (!header.ToString().EndsWith("\r\n\r\n"))
            {
                var b = s.ReadByte();
                Assert.NotEqual(-1, b);
                header.Append((char)b);
            }
            var lines = header.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var status = int.Parse(lines[0].Split(' ')[1]);
            var length = 0;
            foreach (var line in lines)
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
            var body = new byte[length];
            for (int n = 0; n < length;) n += s.Read(body, n, length - n);
            return (status, Encoding.UTF8.GetString(body));
        }

        [Fact]
        public void MappedGetIsAnsweredAndTheConnectionKeptForAPost()
        {
            using (var client = Connect())
            {
                Send(client, "GET /echo/a HTTP/1.1\r\nHost: x\r\n\r\n");
                Assert.Equal((200, "GET /echo/a "), Receive(client));

                Send(client, "POST /echo HTTP/1.1\r\nHost: x\r\nContent-Length: 5\r\n\r\nhello");
                Assert.Equal((200, "POST /echo hello"), Receive(client));
                Assert.Equal(1, _server.ConnectionCount);
                Assert.Equal(2, _server.CallCount);
            }

            // The closed connection is dropped by the server.
            var until = DateTime.UtcNow.AddSeconds(5);
            while (_server.ConnectionCount != 0 && DateTime.UtcNow < until) System.Threading.Thread.Sleep(20);
            Assert.Equal(0, _server.ConnectionCount);
        }

        [Fact]
        public void ChunkedBodyIsReadWhole()
        {
            using (var client = Connect())
            {
                Send(client, "POST /echo HTTP/1.1\r\nHost: x\r\nTransfer-Encoding: chunked\r\n\r\n3\r\nabc\r\n2\r\nde\r\n0\r\n\r\n");
                Assert.Equal((200, "POST /echo abcde"), Receive(client));
            }
        }

        [Fact]
        public void ExpectContinueIsAnsweredBeforeTheBody()
        {
            using (var client = Connect())
            {
                Send(client, "POST /echo HTTP/1.1\r\nHost: x\r\nExpect: 100-continue\r\nContent-Length: 2\r\n\r\n");
                Assert.Equal(100, Receive(client).status);

                Send(client, "ok");
                Assert.Equal((200, "POST /echo ok"), Receive(client));
            }
        }

        [Fact]
        public void AnErrorPageIsWrittenByTheFormatterTheObjectFactoryElects()
        {
            // As the program's type scan does: one implementation is elected for the factory interface.
            var formatter = new ObjectFactoryInterface(typeof(IHttpResponseFormatter));
            foreach (var type in typeof(HttpServer).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IHttpResponseFormatter).IsAssignableFrom(t)))
                formatter.Add(type);
            formatter.Elect();

            using (var client = Connect())
            {
                Send(client, "GET /nothing HTTP/1.1\r\nHost: x\r\n\r\n");
                Assert.StartsWith("<!DOCTYPE html>", Receive(client).body);
            }
        }

        [Fact]
        public void ARequestThatStallsIsClosedAfterTheReceiveTimeout()
        {
            var timeout = global::Communication.Server.HTTP.Abstract.HttpContextLocal.RequestReceiveTimeout;
            global::Communication.Server.HTTP.Abstract.HttpContextLocal.RequestReceiveTimeout = 1;
            try
            {
                using (var client = Connect())
                {
                    client.ReceiveTimeout = 15000;
                    Send(client, "GET /echo HTTP/1.1\r\nHost: x\r\n");
                    Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                }
            }
            finally
            {
                global::Communication.Server.HTTP.Abstract.HttpContextLocal.RequestReceiveTimeout = timeout;
            }
        }

        /// <summary>
        /// Answers after a pause longer than the idle timeout the test sets.
        /// </summary>
        private class SlowHandler : global::Communication.Interfaces.IHttpHandler
        {
            public bool IsReusable => true;

            public void ProcessRequest(HttpContextBase context)
            {
                System.Threading.Thread.Sleep(2500);
                context.Response.Write("slow");
            }
        }

        [Fact]
        public void ARequestRunningPastTheIdleTimeoutIsAnswered()
        {
            var disabled = global::Communication.Server.HTTP.Abstract.HttpContextLocal.DisabledConnectionIdleTimeout;
            var idle = global::Communication.Server.HTTP.Abstract.HttpContextLocal.ConnectionIdleTimeoutLong;
            global::Communication.Server.HTTP.Abstract.HttpContextLocal.DisabledConnectionIdleTimeout = false;
            global::Communication.Server.HTTP.Abstract.HttpContextLocal.ConnectionIdleTimeoutLong = 1;
            _server.EnableReceiveTimeout = false;
            _server.AddHandlerMapping("/slow", new SlowHandler());
            try
            {
                using (var client = Connect())
                {
                    Send(client, "GET /slow HTTP/1.1\r\nHost: x\r\n\r\n");
                    Assert.Equal((200, "slow"), Receive(client));
                }
            }
            finally
            {
                global::Communication.Server.HTTP.Abstract.HttpContextLocal.DisabledConnectionIdleTimeout = disabled;
                global::Communication.Server.HTTP.Abstract.HttpContextLocal.ConnectionIdleTimeoutLong = idle;
            }
        }

        [Fact]
        public void AHeadAnsweredWithoutItsBodyStatesNoFalseLength()
        {
            _server.AddHandlerMapping("/head", new HeadHandler());
            using (var client = Connect())
            {
                Send(client, "HEAD /head HTTP/1.1\r\nHost: x\r\n\r\nGET /echo HTTP/1.1\r\nHost: x\r\n\r\n");
                var header = new StringBuilder();
                while (!header.ToString().EndsWith("\r\n\r\n")) header.Append((char)client.GetStream().ReadByte());
                Assert.DoesNotContain("Content-Length: 0", header.ToString());
                Assert.Equal((200, "GET /echo "), Receive(client));
            }
        }

        /// <summary>
        /// Answers HEAD as DAV_HEAD does: the resource exists, nothing else is written.
        /// </summary>
        private class HeadHandler : global::Communication.Interfaces.IHttpHandler
        {
            public bool IsReusable => true;

            public void ProcessRequest(HttpContextBase context) { }
        }

        /// <summary>
        /// A call handler that fails before it completes its call.
        /// </summary>
        private class FailingCallHandler : IWebHandlerCall
        {
            public string Prefix => null;

            public void Process(IHttpCallContext call) => throw new InvalidOperationException("failed");
        }

        [Fact]
        public void ACallHandlerThatThrowsIsAnsweredWithAnError()
        {
            _server.AddHandlerMapping("/fail", new FailingCallHandler());
            using (var client = Connect())
            {
                client.ReceiveTimeout = 10000;
                Send(client, "GET /fail HTTP/1.1\r\nHost: x\r\n\r\n");
                Assert.Equal(500, Receive(client).status);
            }
        }

        /// <summary>
        /// Answers with the origin the CORS support allows, or "none".
        /// </summary>
        private class CorsHandler : global::Communication.Interfaces.IHttpHandler
        {
            public bool IsReusable => true;

            public void ProcessRequest(HttpContextBase context)
            {
                new CORSWebHandlerSupport().SetCORSResponseHeaders(null, context);
                context.Response.Write(context.Response.Headers["Access-Control-Allow-Origin"] ?? "none");
            }
        }

        [Fact]
        public void CorsAllowsAnOriginOnTheServersHostButNoOtherSite()
        {
            _server.AddHandlerMapping("/cors", new CorsHandler());
            using (var client = Connect())
            {
                Send(client, "GET /cors HTTP/1.1\r\nHost: 127.0.0.1:11901\r\nOrigin: http://127.0.0.1:42104\r\n\r\n");
                Assert.Equal((200, "http://127.0.0.1:42104"), Receive(client));

                Send(client, "GET /cors HTTP/1.1\r\nHost: 127.0.0.1:11901\r\nOrigin: http://example.com\r\n\r\n");
                Assert.Equal((200, "none"), Receive(client));
            }
        }

        [Fact]
        public void UnmappedPathIs404()
        {
            using (var client = Connect())
            {
                Send(client, "GET /nothing HTTP/1.1\r\nHost: x\r\n\r\n");
                Assert.Equal(404, Receive(client).status);
            }
        }
    }
}
