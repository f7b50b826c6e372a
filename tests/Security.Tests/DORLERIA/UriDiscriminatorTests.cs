using DORLERIA;
using Xunit;

namespace Security.Tests.DORLERIA
{
    public class UriDiscriminatorTests
    {
        [Fact]
        public void NotificationKindGivesItsDiscriminatorAndQuery()
        {
            var kind = new UriDiscriminator("quasadex:c5115-13?u=alice&c=42");

            Assert.False(kind.IsLocal);
            Assert.Equal("c5115-13", kind.Discriminator);
            Assert.Equal("alice", kind.QueryString["u"]);
            Assert.Equal("42", kind.QueryString["c"]);
        }

        [Theory]
        [InlineData("docs/a.txt", true, "a.txt")]
        [InlineData("/apps/chat/index.html", false, "index.html")]
        public void LocalPathIsInTheWorkingDirectoryUnlessRooted(string path, bool inworkingdirectory, string filename)
        {
            var d = new UriDiscriminator(path, "site");

            Assert.True(d.IsLocal);
            Assert.Equal(inworkingdirectory, d.InWorkingDirectory);
            Assert.Equal(path, d.RelativePath);
            Assert.Equal(filename, d.FileName);
        }

        [Fact]
        public void DrivePathIsAFileUriNotALocalPath()
        {
            var d = new UriDiscriminator(@"C:\data\a.txt");

            Assert.False(d.IsLocal);
            Assert.Equal("file", d.URI.Scheme);
            Assert.Equal("a.txt", d.FileName);
        }
    }
}
