using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using BRIVOTEC.Components.Abstract;
using BRIVOTEC.Components.Data;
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
        public async Task AServiceIsNoLongerFoundOnceItsPublisherStops()
        {
            using (var adapter = new InternetNetworkAdapter())
            {
                adapter.Start();
                using (var service = new EchoService(adapter))
                using (var node = new Client(adapter))
                using (var publisher = new global::BRIVOTEC.Components.ServicePublisher(service, "stop.test"))
                {
                    publisher.Start();
                    var found = false;
                    for (var waited = 0; !found && waited < 15000; waited += 100)
                    {
                        try { await Within(node.ServiceLookupAsync("stop.test"), "lookup"); found = true; }
                        catch (global::BRIVOTEC.Network.Exceptions.ServiceLookupException) { await Task.Delay(100); }
                    }
                    Assert.True(found, "the service was not published");

                    publisher.Stop();
                    for (var waited = 0; found && waited < 15000; waited += 100)
                    {
                        try { await Within(node.ServiceLookupAsync("stop.test"), "lookup"); await Task.Delay(100); }
                        catch (global::BRIVOTEC.Network.Exceptions.ServiceLookupException) { found = false; }
                    }
                    Assert.False(found, "the service was still found after its publisher stopped");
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
        public async Task ALookupAsksEveryConnectedResolver()
        {
            var epa = new IPEndPoint(IPAddress.Loopback, AdapterTests.FreePort());
            var epb = new IPEndPoint(IPAddress.Loopback, AdapterTests.FreePort());
            using (var a = new InternetNetworkAdapter())
            using (var b = new InternetNetworkAdapter())
            using (var c = new InternetNetworkAdapter())
            {
                a.Start();
                b.Start();
                c.Start();
                a.Bind(epa, BindAction.Bind);
                b.Bind(epb, BindAction.Bind);
                using (var sa = new EchoService(a))
                using (var sb = new EchoService(b))
                using (var node = new Client(c))
                {
                    // each published before any connection, so only its own adapter's resolver knows it
                    await Within(sa.ServicePublishAsync("pair.test", false), "publish a");
                    await Within(sb.ServicePublishAsync("pair.test", false), "publish b");
                    c.Bind(epa, BindAction.Connect);
                    c.Bind(epb, BindAction.Connect);
                    for (var waited = 0; !(c.IsRouteAvailable(sa.Address) && c.IsRouteAvailable(sb.Address)) && waited < 15000; waited += 50) await Task.Delay(50);
                    var result = await Within(node.ServiceLookup(new ServiceLookupParameters { ServiceName = "pair.test", Depth = 1 }), "lookup");
                    Assert.Contains(result.Endpoints, e => e.ServiceAddress.Equals(sa.Address));
                    Assert.Contains(result.Endpoints, e => e.ServiceAddress.Equals(sb.Address));
                }
            }
        }

        [Fact]
        public void TheAnswersOfTheResolversALookupAsksArriveTogetherAndAllCount()
        {
            // the resolvers' answers come in on several threads (a list filled by two at once threw)
            var lookup = new global::BRIVOTEC.Network.Services.Resolver.Contexts.ElementContext(new ServiceResolverElement { ServiceName = "pair.test" });
            Parallel.For(0, 4000, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i =>
                lookup.AddResponse(new ServiceResolverElement { Endpoints = new System.Collections.Generic.List<ServiceEndpointDescriptor> { new ServiceEndpointDescriptor() } }));
            Assert.Equal(4000, lookup.Endpoints.Count);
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
