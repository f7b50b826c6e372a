using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;

using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Extensions;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Network.Host;

using Xunit;

namespace Security.Tests.DRATAVEL
{
    /// <summary>
    /// Each request the client sends (taken as it arrives at a listener on 127.0.0.1) is given to the
    /// web server's task factory, which must pick the handler of its route and read its body.
    /// </summary>
    public class WebTaskRoutingTests
    {
        class Sent
        {
            public string Method, Path, ContentType;
            public NameValueCollection Headers, Query;
            public byte[] Body;
        }

        class Request : HttpRequestBase
        {
            readonly Sent _sent;
            readonly MemoryStream _body;
            public Request(Sent sent) { _sent = sent; _body = new MemoryStream(sent.Body); }
            public override string HttpMethod => _sent.Method;
            public override string Path => _sent.Path;
            public override string ApplicationPath => "/";
            public override string ContentType { get => _sent.ContentType; set { } }
            public override NameValueCollection Headers => _sent.Headers;
            public override NameValueCollection QueryString => _sent.Query;
            public override Stream InputStream => _body;
            public override int ContentLength => _sent.Body.Length;
        }

        class Response : HttpResponseBase
        {
            public readonly NameValueCollection Added = new NameValueCollection();
            public override void AddHeader(string name, string value) => Added.Add(name, value);
        }

        class Context : HttpContextBase
        {
            readonly Request _request;
            readonly Response _response = new Response();
            public Context(Sent sent) { _request = new Request(sent); }
            public override HttpRequestBase Request => _request;
            public override HttpResponseBase Response => _response;
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Runs the client's calls against a listener that records each request and answers 404,
        /// and returns the requests in the order they came.
        /// </summary>
        static async Task<List<Sent>> Capture(Func<CubeHttpClient, Task>[] calls)
        {
            var sent = new List<Sent>();
            var location = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(location);
            listener.Start();
            var serving = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext cc;
                    try { cc = await listener.GetContextAsync(); } catch { return; }
                    var body = new MemoryStream();
                    cc.Request.InputStream.CopyTo(body);
                    lock (sent) sent.Add(new Sent
                    {
                        Method = cc.Request.HttpMethod,
                        Path = cc.Request.Url.AbsolutePath,
                        ContentType = cc.Request.ContentType,
                        Headers = new NameValueCollection(cc.Request.Headers),
                        Query = new NameValueCollection(cc.Request.QueryString),
                        Body = body.ToArray(),
                    });
                    cc.Response.StatusCode = 404;
                    cc.Response.Close();
                }
            });
            try
            {
                var client = new CubeHttpClient { Location = location };
                foreach (var call in calls)
                {
                    // The answers are refusals: only the requests matter here.
                    try { await call(client); } catch (Exception) { }
                }
            }
            finally
            {
                listener.Close();
            }
            return sent;
        }

        static WebTask Route(Sent sent) => WebTaskFactory.Create(new WebCallContext(new Context(sent), null, null, null));

        static byte[] Key(byte b) => Enumerable.Repeat(b, 32).ToArray();

        [Fact]
        public async Task EachClientRequestReachesTheHandlerOfItsRoute()
        {
            var expected = new (Func<CubeHttpClient, Task> call, Type handler, Type request)[]
            {
                (c => c.Status(), typeof(CUBE_STATUS), typeof(StatusRequest)),
                (c => c.Attach(Key(1), new AttachParameters { ActionCode = AttachAction.WriteSigned, ContentKey = Key(2) }), typeof(CUBE_ATTACH), typeof(AttachRequest)),
                (c => c.Query(new QueryRequest(Key(1))), typeof(CUBE_QUERY), typeof(QueryRequest)),
                (c => c.Retain(new RetentionRequest { Action = RetentionAction.Retain }.WithAffected(Key(2))), typeof(CUBE_RETAIN), typeof(RetentionRequest)),
                (c => c.Delete(Key(2)), typeof(CUBE_RETAIN), typeof(RetentionRequest)),
                (c => c.Manifest(new ManifestRequest { ContentType = "cube/acl-4937-05" }), typeof(CUBE_MANIFEST), typeof(ManifestRequest)),
                (c => c.Subscribe(), typeof(CUBE_SUBSCRIBE), typeof(SubscribeRequest)),
                (c => c.Pull(new PullParameters()), typeof(CUBE_PULL), typeof(PullParameters)),
                (c => c.Push(new PushRequest()), typeof(CUBE_PUSH), typeof(PushRequest)),
                (c => c.Put(new MemoryStream(new byte[] { 1, 2, 3 })), typeof(CUBE_PUT), null),
                (c => c.Get(Key(3)), typeof(CUBE_GET), null),
                (c => c.Head(Key(3)), typeof(CUBE_HEAD), null),
                (c => c.Head(new[] { Key(3), Key(4) }), typeof(CUBE_HEAD), null),
            };

            var sent = await Capture(expected.Select(e => e.call).ToArray());

            Assert.Equal(expected.Length, sent.Count);
            for (int i = 0; i < expected.Length; i++)
            {
                var task = Route(sent[i]);
                Assert.IsType(expected[i].handler, task);
                Assert.Equal("anonymous", task.Ticket.UserName);
                if (expected[i].request != null)
                {
                    // The handler reads the very object the client wrote.
                    var request = task.GetType().GetProperty("APIRequest").GetValue(task);
                    Assert.IsType(expected[i].request, request);
                }
            }
            Assert.Equal(RetentionAction.Delete, ((CUBE_RETAIN)Route(sent[4])).APIRequest.Action);
        }

        [Fact]
        public void UnknownMethodsAreRefusedAndFilesGoToGet()
        {
            Sent Call(string method, string path) => new Sent
            {
                Method = method, Path = path, Headers = new NameValueCollection(), Query = new NameValueCollection(), Body = new byte[0],
            };

            Assert.Throws<ArgumentException>(() => Route(Call("GET", "/FROB")));
            Assert.IsType<CUBE_GET>(Route(Call("GET", "/default.html")));
            Assert.IsType<CUBE_PUT>(Route(Call("POST", "/")));
            Assert.IsType<CUBE_OPTIONS>(Route(Call("OPTIONS", "/")));
        }
    }
}
