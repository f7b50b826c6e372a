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
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            var prefix = $"http://127.0.0.1:{port}/log/";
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
    }
}
