using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Communication.Server.HTTP;

using Xunit;

namespace Security.Tests.Communication
{
    public class HttpServerPortTests
    {
        [Fact]
        public void OccupiedPortFailsTheStartOrIsWaitedFor()
        {
            var blocker = new TcpListener(IPAddress.Loopback, 0);
            blocker.Start();
            var port = ((IPEndPoint)blocker.LocalEndpoint).Port;
            try
            {
                using (var failing = new HttpServer { Address = IPAddress.Loopback, Port = port })
                {
                    Assert.ThrowsAny<Exception>(() => failing.Start());
                    Assert.False(failing.IsRunning);
                }

                using (var waiting = new HttpServer { Address = IPAddress.Loopback, Port = port, EnableListenerPortRetry = true })
                {
                    var start = Task.Run(() => waiting.Start());
                    Assert.False(start.Wait(1500));

                    blocker.Stop();
                    Assert.True(start.Wait(30000));
                    Assert.True(waiting.IsRunning);
                }
            }
            finally
            {
                blocker.Stop();
            }
        }
    }
}
