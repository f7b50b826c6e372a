using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Content.Attributes;
using DORLERIA.Extensions;
using DORLERIA.Namespaces;
using Xunit;

namespace Security.Tests.DORLERIA.Core
{
    public class NamespaceComparerTests
    {
        private static Change File(string path, string text)
            => ChangeSetFactory.File(path).WithElement(ChangeSetFactory.Attribute(":$title", new TextContent { Text = text }));

        [Fact]
        public void DifferenceChangesTheFolderIntoTheBuiltSet()
        {
            var b = File("docs/b.txt", "b");
            var folder = ChangeSetFactory.CreateChangeSet()
                .WithElement(File("a.txt", "a")).WithElement(b.Clone());
            var built = ChangeSetFactory.CreateChangeSet()
                .WithElement(b.Clone()).WithElement(File("docs/c.txt", "c"));

            var diff = new NamespaceComparer().Difference(folder, built);

            Assert.Equal(Template.delete, diff.ExtractChange("a.txt")?.Kind);
            Assert.Equal(Template.file, diff.ExtractChange("docs/c.txt")?.Kind);
            Assert.Null(diff.ExtractChange("docs/b.txt"));
        }

        [Fact]
        public void DifferenceKeepsAFileAddedTwoFoldersDown()
        {
            var t = new System.DateTime(2026, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            var folder = ChangeSetFactory.CreateChangeSet().WithElement(
                ChangeSetFactory.Directory("x", t).WithElement(ChangeSetFactory.Directory("docs", t)));
            var built = ChangeSetFactory.CreateChangeSet().WithElement(
                ChangeSetFactory.Directory("x", t).WithElement(ChangeSetFactory.Directory("docs", t).WithElement(File("c.txt", "c"))));

            var diff = new NamespaceComparer().Difference(folder, built);

            Assert.Equal(Template.file, diff.ExtractChange("x/docs/c.txt")?.Kind);
        }
    }
}
