using System.IO;
using System.Linq;
using System.Text;
using DORLERIA.Exceptions;
using DORLERIA.Manifest;
using Xunit;

namespace Security.Tests.DORLERIA.Core
{
    public class ManifestTests
    {
        [Fact]
        public void ManifestWrittenIsReadBackAndValidates()
        {
            var manifest = XmlManifestFactory.Create(ManifestKind.UserManifest);
            manifest.SetPropertyText("DisplayName", "Alice");
            manifest.SetPropertyText("UPN", "alice@example.test");
            manifest.SetKeywords("chat", "team");
            manifest.AddRepository("https://repository.test:4712/");

            var buffer = new MemoryStream();
            manifest.Save(buffer);
            var back = XmlManifestFactory.Read(new MemoryStream(buffer.ToArray()));

            Assert.Equal(ManifestKind.UserManifest, back.Template);
            Assert.Equal("Alice", back.DisplayName);
            Assert.Equal("alice@example.test", back.PublicationIdentifier);
            Assert.Contains("team", back.Keywords);
            Assert.Contains("https://repository.test:4712/", back.Repositories);
            Assert.True(((XmlManifestDocument)back).ValidateSchema(true));
            Assert.Null(back.Error);
        }

        [Theory]
        [InlineData("<NotAManifest xmlns='quasadex:schema:manifest'><DisplayName>x</DisplayName></NotAManifest>")]
        [InlineData("<UserManifest xmlns='quasadex:schema:manifest'><DisplayName><b>x</b></DisplayName></UserManifest>")]
        public void MalformedManifestIsRefused(string xml)
        {
            var manifest = XmlManifestFactory.Read(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

            Assert.NotNull(manifest.Error);
            Assert.Throws<ManifestValidationException>(() => manifest.ValidateSchema());
        }

        [Fact]
        public void ChatApplicationManifestValidates()
        {
            using (var s = typeof(XmlManifestFactory).Assembly.GetManifestResourceNames()
                .Where(n => n.EndsWith("application-chat.xml")).Select(n => typeof(XmlManifestFactory).Assembly.GetManifestResourceStream(n)).Single())
            {
                var manifest = XmlManifestFactory.Read(s);

                Assert.Equal(ManifestKind.ApplicationManifest, manifest.Template);
                Assert.StartsWith("res4476:", manifest.CollectionURI);
                Assert.Null(manifest.Error);
            }
        }
    }
}
