using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using Xunit;

namespace Security.Tests.DORLERIA
{
    public class ZipFileNamespaceTests : IDisposable
    {
        private readonly string _zip = Path.Combine(Path.GetTempPath(), "zipns-" + Guid.NewGuid().ToString("N") + ".zip");

        public ZipFileNamespaceTests()
        {
            using (var archive = ZipFile.Open(_zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(archive.CreateEntry("ui/index.html").Open()))
                    w.Write("<html>chat</html>");
                using (var w = new StreamWriter(archive.CreateEntry("ui/css/site.css").Open()))
                    w.Write("body{}");
            }
        }

        public void Dispose() => File.Delete(_zip);

        private ZipFileNamespace Open() => new ZipFileNamespace { Source = new Uri(_zip).AbsoluteUri };

        [Fact]
        public void FileInTheArchiveIsListedAndReadWithItsDigest()
        {
            var cset = Open().Read(new ReadOptions { Path = new[] { "ui" } });

            var file = cset.ExtractChange("index.html");
            Assert.Equal(Template.file, file.Kind);
            Assert.Equal(Template.directory, cset.ExtractChange("css").Kind);
            var content = Assert.IsAssignableFrom<IStreamContent>(file.Content);
            using (var reader = new StreamReader(content.GetContent()))
                Assert.Equal("<html>chat</html>", reader.ReadToEnd());
            Assert.Equal(17, content.FileSize);
            using (var sha = SHA256.Create())
                Assert.Equal(sha.ComputeHash(Encoding.UTF8.GetBytes("<html>chat</html>")), content.CalculateDigest());
        }

        [Fact]
        public void DepthLimitsTheListingAndWritingIsRefused()
        {
            var ns = Open();

            var cset = ns.Read(new ReadOptions { Path = new[] { "ui" }, MaximumDepth = 1 });

            Assert.NotNull(cset.ExtractChange("index.html"));
            Assert.Null(cset.ExtractChange("css/site.css"));
            Assert.Throws<NotSupportedException>(() => ns.Write(ChangeSetFactory.CreateChangeSet()));
        }
    }
}
