using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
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
            ContingentMessageSerializer.Register();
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
    }
}
