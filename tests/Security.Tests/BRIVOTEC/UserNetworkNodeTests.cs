using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using BRIVOTEC.Components.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;

using Xunit;

namespace Security.Tests.BRIVOTEC
{
    public class UserNetworkNodeTests
    {
        class EchoService : UserNetworkNode
        {
            public EchoService(INetworkAdapter adapter) : base(adapter) { }

            protected override bool OnRequestReceived(Message message)
            {
                if (!(message is RelayMessage request)) return false;
                var text = new StreamReader(request.Body).ReadToEnd();
                var response = RelayMessage.CreateResponse(request);
                Send(response);
                var bytes = Encoding.UTF8.GetBytes(text.ToUpperInvariant());
                response.Body.Write(bytes, 0, bytes.Length);
                response.Body.Flush();
                return true;
            }
        }

        class Client : UserNetworkNode
        {
            public Client(INetworkAdapter adapter) : base(adapter) { }
        }

        static async Task<T> Within<T>(Task<T> task, string what)
        {
            Assert.True(task == await Task.WhenAny(task, Task.Delay(15000)), what + " timed out");
            return await task;
        }

        static async Task Within(Task task, string what)
        {
            Assert.True(task == await Task.WhenAny(task, Task.Delay(15000)), what + " timed out");
            await task;
        }

        [Fact]
        public async Task ServiceIsFoundByName()
        {
            using (var adapter = new InternetNetworkAdapter())
            {
                adapter.Start();
                using (var service = new EchoService(adapter))
                using (var node = new Client(adapter))
                {
                    await Within(service.ServicePublishAsync("echo.test", false), "publish");
                    await Within(node.ServiceLookupAsync("echo.test"), "lookup");
                    Assert.Same(service.Address, node.ServiceAddress);
                    await Assert.ThrowsAsync<global::BRIVOTEC.Network.Exceptions.ServiceLookupException>(() => Within(node.ServiceLookupAsync("none.test"), "failed lookup"));
                }
            }
        }

        [Fact]
        public async Task ServicePublishedOnOneAdapterIsFoundFromAnother()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, AdapterTests.FreePort());
            using (var server = new InternetNetworkAdapter())
            using (var client = new InternetNetworkAdapter())
            {
                server.Start();
                client.Start();
                server.Bind(ep, BindAction.Bind);
                client.Bind(ep, BindAction.Connect);
                using (var service = new EchoService(server))
                using (var node = new Client(client))
                {
                    // once connected, the publication is forwarded to the other adapter and the lookup to this one
                    for (var waited = 0; !client.IsRouteAvailable(service.Address) && waited < 15000; waited += 50) await Task.Delay(50);
                    await Within(service.ServicePublishAsync("echo.remote", false), "publish");
                    await Within(node.ServiceLookupAsync("echo.remote"), "lookup");
                    Assert.Equal(service.Address, node.ServiceAddress);
                }
            }
        }

        [Fact]
        public async Task ClientTransactsAStreamAcrossAdapters()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, AdapterTests.FreePort());
            using (var server = new InternetNetworkAdapter())
            using (var client = new InternetNetworkAdapter())
            {
                server.Start();
                client.Start();
                server.Bind(ep, BindAction.Bind);
                client.Bind(ep, BindAction.Connect);
                using (var service = new EchoService(server))
                using (var node = new Client(client) { ServiceAddress = service.Address })
                {
                    // the service's route reaches the client some time after the connection
                    for (var waited = 0; !client.IsRouteAvailable(service.Address) && waited < 15000; waited += 50) await Task.Delay(50);
                    var output = await Within(node.TransactStream(new MemoryStream(Encoding.UTF8.GetBytes("hello"))), "transact");
                    Assert.Equal("HELLO", new StreamReader(output).ReadToEnd());
                }
            }
        }
    }
}
