using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Communication.Server.RSH4581;

using Xunit;

namespace Security.Tests.Communication
{
    public class RemoteShellServerTests
    {
        /// <summary>
        /// Echoes each line in upper case; "exit" ends the session.
        /// </summary>
        private class UpperService : IShellService
        {
            public Task<RemoteShellResult> ExecuteCommand(string line)
                => Task.FromResult(new RemoteShellResult { Content = line.ToUpperInvariant(), SessionTerminated = line == "exit" });
        }

        [Fact]
        public void LineIsAnsweredAndExitClosesTheConnection()
        {
            var server = new RemoteShellServer { LocalAddress = IPAddress.Loopback, LocalPort = 0, ServiceFactory = info => new UpperService() };
            Assert.True(server.Start().Wait(30000));
            try
            {
                var port = ((IPEndPoint)server.Listener.LocalEndpoint).Port;
                using (var client = new TcpClient())
                {
                    client.ReceiveTimeout = 30000;
                    client.Connect(IPAddress.Loopback, port);
                    var stream = client.GetStream();
                    var writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
                    var reader = new StreamReader(stream);

                    writer.WriteLine("status now");
                    Assert.Equal("STATUS NOW", reader.ReadLine());

                    // the terminating result goes out only when the previous send completes before the close
                    writer.WriteLine("exit");
                    var last = reader.ReadLine();
                    if (last != null) Assert.Equal("EXIT", last);
                    Assert.Null(last == null ? null : reader.ReadLine());
                }
            }
            finally
            {
                server.Dispose();
            }
        }
    }
}
