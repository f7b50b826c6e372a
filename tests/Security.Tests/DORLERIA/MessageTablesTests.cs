using System;
using System.Collections.Generic;
using System.IO;
using DORLERIA.Messages;
using DORLERIA.Publications.Data;
using Xunit;

namespace Security.Tests.DORLERIA
{
    public class MessageTablesTests
    {
        [Fact]
        public void MessagesAreKeyedByContentKeyAndFoundThroughTheirPublication()
        {
            var ds = new MessageDataSet();
            var m = new MessageResult { ContentKey = new byte[] { 1, 2, 3 }, PublicationIdentifier = "p1", DisplayName = "hello", PublicationTime = new DateTime(2024, 1, 2) };

            Assert.True(ds.Messages.InsertMessage(m));
            Assert.False(ds.Messages.InsertMessage(new MessageResult { ContentKey = new byte[] { 1, 2, 3 } }));
            ds.Publications.InsertMessage(m);

            var key = ds.Publications.GetContentKey("p1");
            Assert.Equal("hello", ds.Messages.GetMessage(key).DisplayName);
            Assert.Null(ds.Publications.GetContentKey("unknown"));
        }

        [Fact]
        public void ChannelBindingIsAddedOnceThenChangedOnlyByNewValuesAndSurvivesXml()
        {
            var ds = new MessageDataSet();
            var b = new MessageChannelBinding { AnchorKey = new byte[] { 9, 9 }, OwnerName = "bob", LastAttachment = new DateTime(2024, 5, 1), Repositories = new List<string> { "https://a/", "https://b/" } };

            Assert.True(ds.Channels.AddChannel(b));
            Assert.False(ds.Channels.AddChannel(b));
            b.LastAttachment = b.LastAttachment.AddDays(1);
            Assert.True(ds.Channels.AddChannel(b));

            var xml = new StringWriter();
            ds.WriteXml(xml, System.Data.XmlWriteMode.WriteSchema);
            var copy = new MessageDataSet();
            copy.ReadXml(new StringReader(xml.ToString()));

            var read = copy.Channels.GetBinding(new byte[] { 9, 9 });
            Assert.Equal(new[] { "https://a/", "https://b/" }, read.Repositories);
            Assert.Equal(b.LastAttachment, read.LastAttachment);
        }
    }
}
