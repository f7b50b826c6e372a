using System.IO;
using System.Linq;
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
        public void FilterDropsRejectedChangesWithTheirSubtree()
        {
            var cset = ChangeSetFactory.CreateChangeSet()
                .WithFile("a/keep.txt")
                .WithFile("b/drop.txt");

            var filtered = cset.Filter(e => e.Change.Name != "b");

            Assert.NotNull(filtered.ExtractChange("a/keep.txt"));
            Assert.Null(filtered.ExtractChange("b"));
        }
    }
}
