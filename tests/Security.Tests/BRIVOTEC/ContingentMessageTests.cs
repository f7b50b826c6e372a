using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Serialization;
using DRATAVEL.Data;
using Xunit;

namespace Security.Tests.BRIVOTEC
{
    public class ContingentMessageTests
    {
        [Fact]
        public void AttachAndMasterMessagesReadBackFromTheirRelays()
        {
            // a client process codes the contingent's messages from its first client node on
            using (var adapter = new InternetNetworkAdapter())
            {
                adapter.Start();
                new ContingentClientNode(adapter, "contingent.example").Dispose();
            }
            var key = ConsensusKeyFactory.CreateRandom();
            var radical = new AttachParameters { ActionCode = AttachAction.Write, Content = Encoding.UTF8.GetBytes("hello"), ContentType = "text/plain", Index = "a" };
            var attach = new AttachMessage { Key = key, Radicals = new List<AttachParameters> { radical }, Timestamp = DateTime.UtcNow };

            var back = (AttachMessage)MessageSerialization.DeserializeMessage(MessageSerialization.SerializeMessage(attach));
            Assert.Same(key, back.Key);
            Assert.Null(back.Results);
            var read = back.Radicals.Single();
            Assert.Equal("hello", Encoding.UTF8.GetString(read.Content));
            Assert.Equal(radical.ContentType, read.ContentType);
            Assert.Equal(radical.Index, read.Index);
            Assert.Equal(AttachAction.Write, read.ActionCode);

            using (var adapter = new InternetNetworkAdapter())
            {
                adapter.Start();
                var list = new MasterList(key, new[] { adapter.LocalAddress }, 7, DateTime.UtcNow, new[] { radical });
                var master = new MasterMessage { Key = key, List = list, Disposition = MasterDisposition.primary, LastModified = list.Timestamp };
                var mback = (MasterMessage)MessageSerialization.DeserializeMessage(MessageSerialization.SerializeMessage(master));
                Assert.Equal(MasterDisposition.primary, mback.Disposition);
                Assert.Equal(7, mback.List.Sequence);
                Assert.Equal(list.Timestamp, mback.List.Timestamp);
                Assert.True(mback.List.AreMembersEqual(list.Members));
                Assert.Equal("hello", Encoding.UTF8.GetString(mback.List.Attachments.Single().Content));
            }
        }

        [Fact]
        public void AnAttachFromAClientAdapterReachesANodeOnAnotherAdapterDecoded()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, AdapterTests.FreePort());
            using (var server = new InternetNetworkAdapter())
            using (var client = new InternetNetworkAdapter())
            {
                var node = new AdapterTests.RecordingNode();
                server.Start();
                client.Start();
                server.Bind(node);
                server.Bind(ep, BindAction.Bind);
                client.Bind(ep, BindAction.Connect);
                using (var contingentclient = new ContingentClientNode(client, "contingent.example"))
                {
                    for (var waited = 0; !client.IsRouteAvailable(node.Address) && waited < 15000; waited += 50) System.Threading.Thread.Sleep(50);
                    var key = ConsensusKeyFactory.CreateRandom();
                    var radical = new AttachParameters { ActionCode = AttachAction.Write, Content = Encoding.UTF8.GetBytes("hello"), ContentType = "text/plain" };
                    client.Dispatch(new AttachMessage { Sender = contingentclient.Address, Recipient = node.Address, Timestamp = DateTime.UtcNow, Key = key, Radicals = new List<AttachParameters> { radical } });

                    Assert.True(node.Received.TryTake(out var received, 30000), "nothing received");
                    var attach = Assert.IsType<AttachMessage>(received);
                    Assert.Same(key, attach.Key);
                    Assert.Equal("hello", Encoding.UTF8.GetString(attach.Radicals.Single().Content));
                }
            }
        }
    }
}
