using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Content.Attributes;
using DORLERIA.Content.Streams;
using DORLERIA.Extensions;
using DORLERIA.Serialization;
using Xunit;

namespace Security.Tests.DORLERIA
{
    public class ChangeSetTests
    {
        [Fact]
        public void ChangeSetWithStreamAndTextContentSurvivesTheXmlSerializer()
        {
            var digest = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            var cset = ChangeSetFactory.CreateChangeSet()
                .WithElement(ChangeSetFactory.File("readme.txt", new StaticStreamContent(digest, 42, null, false))
                    .WithElement(ChangeSetFactory.Attribute(":$title", new TextContent { Text = "Read me" }))
                    .PrependPath("docs"));

            var serializer = new XmlChangeSetSerializer();
            var buffer = new MemoryStream();
            serializer.Write(cset, buffer);
            var back = serializer.Read(new MemoryStream(buffer.ToArray()));

            var file = back.ExtractChange("docs/readme.txt");
            Assert.NotNull(file);
            Assert.Equal(Template.file, file.Kind);
            var sc = Assert.IsAssignableFrom<IStreamContent>(file.Content);
            Assert.Equal(digest, sc.OriginalDigest);
            Assert.Equal(42, sc.FileSize);
            Assert.Equal("Read me", file.GetAttributeText(":$title"));
            Assert.Equal(cset.TotalCount(), back.TotalCount());
        }

        [Fact]
        public void NestedChangeByTheChangeSetAuthorReadsBackWithThatAuthor()
        {
            var digest = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            var cset = ChangeSetFactory.CreateChangeSet().WithAuthor("alice")
                .WithElement(ChangeSetFactory.File("readme.txt", new StaticStreamContent(digest, 42, null, false))
                    .WithAuthor("alice")
                    .PrependPath("docs"));

            var serializer = new XmlChangeSetSerializer();
            var buffer = new MemoryStream();
            serializer.Write(cset, buffer);
            var back = serializer.Read(new MemoryStream(buffer.ToArray()));

            Assert.Equal("alice", back.ExtractChange("docs/readme.txt").R.Author);
        }

        [Fact]
        public void FilterDropsRejectedChangesWithTheirSubtree()
        {
            var cset = ChangeSetFactory.CreateChangeSet()
                .WithFile("a/keep.txt")
                .WithFile("b/drop.txt");

            var filtered = cset.Filter(e => e.Change.Name != "b");

            Assert.NotNull(filtered.ExtractChange("a/keep.txt"));
            Assert.Null(filtered.ExtractChange("b"));
        }

        [Fact]
        public void SnapshotReadSkipsAChildOtherThanHead()
        {
            var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            var head = new Head { SourceID = key.Take(16).ToArray(), Start = key, Current = key, LastUpdate = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new Snapshot { ContentKey = key, SnapshotTime = head.LastUpdate, Heads = new[] { head } }.WriteXml(writer);
            var xml = text.ToString().Replace("</snapshot>", "<note>later</note></snapshot>");

            var back = new Snapshot();
            var read = Task.Run(() =>
            {
                using (var reader = XmlReader.Create(new StringReader(xml)))
                {
                    reader.MoveToContent();
                    back.ReadXml(reader);
                }
            });

            Assert.True(read.Wait(10000), "snapshot read did not end");
            Assert.Equal(key, back.ContentKey);
            Assert.Equal(head.SourceID, Assert.Single(back.Heads).SourceID);
        }
    }
}
