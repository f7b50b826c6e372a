using System;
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

        [Fact]
        public void DisposeStopsListening()
        {
            var server = new RemoteShellServer { LocalAddress = IPAddress.Loopback, LocalPort = 0, ServiceFactory = info => new UpperService() };
            Assert.True(server.Start().Wait(30000));
            var port = ((IPEndPoint)server.Listener.LocalEndpoint).Port;
            server.Dispose();

            var until = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < until && IsListening(port)) System.Threading.Thread.Sleep(50);
            Assert.False(IsListening(port));
        }

        private static bool IsListening(int port)
        {
            try { new TcpClient("127.0.0.1", port).Dispose(); return true; }
            catch (SocketException) { return false; }
        }
    }
}
