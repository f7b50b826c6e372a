using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Applications.Chat.App;

using Xunit;

namespace Security.Tests.Chat
{
    /// <summary>
    /// The program's host as Main drives it (without the tray): Starting, the shell with the chat server
    /// (Configuring), Running once the page reports its status on the notification socket, and Final on
    /// dispose, with the server gone.
    /// </summary>
    public class HostTests
    {
        private static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < 60)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public async Task TheHostRunsOnceThePageReportsItsStatusAndItsServerEndsWithIt()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            var project = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(project);

            var host = CUBE4490Program.Instance;
            host.Parameters.ServerPort = port.ToString();
            host.Parameters.ProjectDirectory = project;
            host.Start();
            Assert.True(WaitFor(() => host.IsConfiguring), "the shell and its chat server did not come up");
            Assert.Contains(":" + port, host.Location);

            using (var socket = new ClientWebSocket())
            {
                await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
                var status = Encoding.UTF8.GetBytes("{\"$type\":\"Applications.Chat.Data.UIStatusIndication\",\"SessionState\":\"anonymous\"}");
                await socket.SendAsync(new ArraySegment<byte>(status), WebSocketMessageType.Text, true, CancellationToken.None);
                Assert.True(WaitFor(() => host.IsRunning), "the page's status did not bring the host to Running");
            }

            host.Dispose();
            Assert.False(host.IsRunning);
            Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", port).Dispose());
        }
    }
}
