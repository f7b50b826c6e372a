using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Common;
using Common.Logging;

using Xunit;

namespace Security.Tests.Common
{
    public class HttpLogMessageForwarderTests
    {
        [Fact]
        public void SubmittedMessagesArePostedToTheLogServerInItsBinaryFormat()
        {
            var prefix = FreePrefix();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                var server = Task.Run(() =>
                {
                    // The forwarder first asks for "setup", then posts the batch to "submit".
                    while (true)
                    {
                        var context = listener.GetContext();
                        var path = context.Request.Url.AbsolutePath;
                        var body = new MemoryStream();
                        context.Request.InputStream.CopyTo(body);
                        context.Response.StatusCode = 200;
                        context.Response.Close();
                        if (path.EndsWith("/submit"))
                        {
                            return (context.Request.ContentType, body.ToArray());
                        }
                    }
                });
                var forwarder = new HttpLogMessageForwarder(prefix);
                using (new LogContext(true, null) { Application = "TESTS" })
                {
                    // The log server format requires the application name.
                    forwarder.Submit(Log.CreateWarning().WithHeader("W0004-01: forwarded").WithData("body").Commit(), new LogMessageSubmitOptions());
                }
                Assert.True(server.Wait(20000), "no submit request arrived");
                var (contenttype, data) = server.Result;
                Assert.Equal("x-application/r4285-03", contenttype);
                var message = new LogMessageBinarySerializer().DeserializeFromStream(new MemoryStream(data)).Single();
                Assert.Equal("W0004-01: forwarded", message.Header);
                Assert.Equal(LogSeverity.warning, message.Severity);
                Assert.Equal("TESTS", message.Application);
                Assert.Equal("body", message.Body.Single().Content);
                forwarder.Dispose();
            }
        }

        [Fact]
        public void AQueueLongerThanABatchReachesTheLogServerInOrderInBatchesOfAtMost64()
        {
            var prefix = FreePrefix();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                var server = Task.Run(() =>
                {
                    var batches = new List<string[]>();
                    while (batches.Sum(b => b.Length) < 150)
                    {
                        var context = listener.GetContext();
                        var body = new MemoryStream();
                        context.Request.InputStream.CopyTo(body);
                        body.Position = 0;
                        if (context.Request.Url.AbsolutePath.EndsWith("/submit"))
                        {
                            batches.Add(new LogMessageBinarySerializer().DeserializeFromStream(body).Select(m => m.Header).ToArray());
                        }
                        context.Response.Close();
                    }
                    return batches;
                });
                var forwarder = new HttpLogMessageForwarder(prefix);
                using (new LogContext(true, null) { Application = "TESTS" })
                {
                    for (var i = 0; i < 150; i++)
                    {
                        forwarder.Submit(Log.CreateWarning().WithHeader($"W0004-02: {i:000}").Commit(), new LogMessageSubmitOptions());
                    }
                }
                // Each response must be closed, or the connections run out after the second batch.
                Assert.True(server.Wait(30000), "not every batch arrived");
                Assert.True(server.Result.Count >= 3 && server.Result.All(b => b.Length <= 64));
                Assert.Equal(Enumerable.Range(0, 150).Select(i => $"W0004-02: {i:000}"), server.Result.SelectMany(b => b));
                forwarder.Dispose();
            }
        }

        [Fact]
        public void AServerThatIsDownGetsTheMessagesOnceUpAfterAnErrorIsLogged()
        {
            var prefix = FreePrefix();
            var capture = new CaptureFollower();
            using (var context = new LogContext(true, null) { Application = "TESTS" })
            {
                context.AddFollower(capture);
                var forwarder = new HttpLogMessageForwarder(prefix);
                forwarder.Submit(Log.CreateWarning().WithHeader("W0004-03: while down").Commit(), new LogMessageSubmitOptions());
                Assert.True(WaitFor(() => capture.Read().Any(m => m.Header.StartsWith("E4284-22"))), "no error logged");
                using (var listener = new HttpListener())
                {
                    listener.Prefixes.Add(prefix);
                    listener.Start();
                    // The forwarder retries every 5 seconds: first "setup", then the queued message.
                    var server = Task.Run(() =>
                    {
                        while (true)
                        {
                            var request = listener.GetContext();
                            var body = new MemoryStream();
                            request.Request.InputStream.CopyTo(body);
                            request.Response.Close();
                            if (request.Request.Url.AbsolutePath.EndsWith("/submit"))
                            {
                                body.Position = 0;
                                return new LogMessageBinarySerializer().DeserializeFromStream(body).Select(m => m.Header).ToList();
                            }
                        }
                    });
                    Assert.True(server.Wait(30000), "the message did not arrive");
                    Assert.Equal(new[] { "W0004-03: while down" }, server.Result);
                    forwarder.Dispose();
                }
            }
        }

        [Fact]
        public void ADisposeWhileConnectingWithNothingQueuedReturns()
        {
            var prefix = FreePrefix();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                // The "setup" answer is held, so the dispose arrives while the forwarder connects.
                var server = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    System.Threading.Thread.Sleep(1000);
                    context.Response.Close();
                });
                var forwarder = new HttpLogMessageForwarder();
                forwarder.Connect(prefix);
                Assert.True(Task.Run(() => forwarder.Dispose()).Wait(20000), "the dispose did not return");
                server.Wait(20000);
            }
        }

        [Fact]
        public void ADisposeWhileConnectingToAServerThatIsDownReturns()
        {
            var forwarder = new HttpLogMessageForwarder();
            forwarder.Connect(FreePrefix());
            Assert.True(Task.Run(() => forwarder.Dispose()).Wait(20000), "the dispose did not return");
        }

        /// <summary>
        /// A log server address on a free loopback port.
        /// </summary>
        private static string FreePrefix()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return $"http://127.0.0.1:{port}/log/";
        }

        private static bool WaitFor(System.Func<bool> condition)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < 30)
            {
                System.Threading.Thread.Sleep(50);
            }
            return condition();
        }
    }
}
