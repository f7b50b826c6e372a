using System;
using System.Linq;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Network.Physical;
using Xunit;
namespace Security.Tests.BRIVOTEC
{
    public class NetworkMessageTests
    {
        [Fact]
        public void ServicePublicationReadsBackFromItsRelay()
        {
            using (var server = new InternetNetworkAdapter())
            {
                server.Start();
                var node = new AdapterTests.RecordingNode();
                var request = NetworkMessageFactory.CreateNetworkStatusRequest(node, server.LocalAddress);
                request.Timestamp = DateTime.UtcNow;
                request.WithContent(NetworkMessageFactory.CreateServicePublication(server, node, "echo.test"));
                var relay = MessageSerialization.SerializeMessage(request);
                var back = (NetworkStatusMessage)MessageSerialization.DeserializeMessage(relay);
                Assert.Equal(request.Timestamp, back.Timestamp);
                var sre = back.Contents.OfType<ServiceResolverElement>().Single();
                Assert.Equal("echo.test", sre.ServiceName);
                Assert.Equal(ServiceResolverAction.Publication, sre.Action);
                Assert.Same(node.Address, sre.Endpoints.Single().ServiceAddress);
            }
        }
    }
}
