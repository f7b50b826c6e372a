using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Common;
using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using DRATAVEL.Network;

using Serialization.OBTANOR;

using Xunit;

namespace Security.Tests.DRATAVEL
{
    /// <summary>
    /// The client against a host on 127.0.0.1 that answers each route as the web server's tasks do
    /// (CUBE4450 bodies, error indications, 404 for missing content).
    /// </summary>
    public class CubeHttpClientTests
    {
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Serves requests until disposed; the handler gets the method route and the request.
        /// </summary>
        sealed class Host : IDisposable
        {
            readonly HttpListener _listener = new HttpListener();
            public string Location { get; }
            public List<string> Requests { get; } = new List<string>();

            public Host(Action<string, HttpListenerContext> handler)
            {
                Location = "http://127.0.0.1:" + FreePort() + "/";
                _listener.Prefixes.Add(Location);
                _listener.Start();
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext cc;
                        try { cc = await _listener.GetContextAsync(); } catch { return; }
                        var route = cc.Request.Url.AbsolutePath.Trim('/');
                        lock (Requests) Requests.Add(cc.Request.HttpMethod + " " + route + cc.Request.Url.Query);
                        try { handler(route, cc); } catch { cc.Response.StatusCode = 500; }
                        cc.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }

        static void Answer(HttpListenerContext cc, object response, int status = 200)
        {
            cc.Response.StatusCode = status;
            cc.Response.ContentType = CubeHttpClient.CubeContentType;
            var bytes = DRATAVELFactory.GetSerializer().SerializeToArray(response);
            cc.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        [Fact]
        public async Task RequestsGoToTheRouteOfTheirMethodAndAnswersAreRead()
        {
            var key = Enumerable.Repeat((byte)7, 32).ToArray();
            object received = null;
            using (var host = new Host((route, cc) =>
            {
                switch (route)
                {
                    case "STATUS":
                        received = DRATAVELFactory.GetSerializer().DeserializeFromStream<object>(cc.Request.InputStream);
                        Answer(cc, new StatusResponse { UPN = "anonymous" });
                        break;
                    case "HEAD":
                        cc.Response.StatusCode = cc.Request.QueryString["d"] == key.ToBase32() ? 200 : 404;
                        break;
                    case "PUT":
                        var bytes = new MemoryStream();
                        cc.Request.InputStream.CopyTo(bytes);
                        var w = new StreamWriter(cc.Response.OutputStream);
                        w.Write(bytes.ToArray().ToSHA256().ToBase32());
                        w.Flush();
                        break;
                }
            }))
            {
                var client = new CubeHttpClient { Location = host.Location };

                var status = await client.Status(new StatusRequest { Actions = new List<string> { "session" } });
                Assert.Equal("anonymous", status.UPN);
                Assert.Equal("session", Assert.IsType<StatusRequest>(received).Actions.Single());

                Assert.True(await client.Head(key));
                Assert.False(await client.Head(new byte[32]));

                var content = new byte[] { 1, 2, 3 };
                var source = new MemoryStream(content);
                Assert.Equal(content.ToSHA256(), await client.Put(source));
                Assert.True(source.CanRead);

                Assert.Contains("POST STATUS", host.Requests);
                Assert.Contains("GET HEAD?d=" + key.ToBase32(), host.Requests);
            }
        }

        [Fact]
        public async Task HostErrorsAndMissingContentThrow()
        {
            using (var host = new Host((route, cc) =>
            {
                if (route == "QUERY")
                    Answer(cc, new ErrorIndication { ErrorMessage = "E1-01: no anchor" }, 500);
                else
                    cc.Response.StatusCode = 404;
            }))
            {
                var client = new CubeHttpClient { Location = host.Location };

                var error = await Assert.ThrowsAsync<CubeClientException>(() => client.Query(new QueryRequest()));
                Assert.Equal("E1-01: no anchor", error.ResponseText);

                await Assert.ThrowsAsync<ContentUnavailableException>(() => client.Get(new byte[32]));
            }
        }
    }
}
