using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Common;
using Common.Logging;
using Stubs.LogServer;
using Xunit;

namespace Security.Tests.Stubs
{
    public class LogServerStubTests
    {
        [Fact]
        public void TheStandInPrintsWhatTheForwarderSends()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            var output = new StringWriter();
            using (new LogServerStub($"http://127.0.0.1:{port}/", output))
            {
                var forwarder = new HttpLogMessageForwarder($"http://127.0.0.1:{port}");
                using (new LogContext(true, null) { Application = "TESTS" })
                {
                    forwarder.Submit(Log.CreateWarning().WithHeader("W0004-02: to the stand-in").WithData("detail").Commit(), new LogMessageSubmitOptions());
                }
                var watch = Stopwatch.StartNew();
                while (!Printed(output).Contains("W0004-02") && watch.Elapsed.TotalSeconds < 20)
                {
                    Thread.Sleep(50);
                }
                Assert.Contains("TESTS Warning W0004-02: to the stand-in | detail", Printed(output));
                forwarder.Dispose();
            }
        }

        private static string Printed(StringWriter output)
        {
            lock (output)
            {
                return output.ToString();
            }
        }
    }
}
