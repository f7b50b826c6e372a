using System.IO;
using System.Xml;
using System.Xml.Xsl;
using Common;
using DORLERIA.Web.DAV;
using Xunit;

namespace Security.Tests.DORLERIA
{
    public class DirectoryListingTransformTests
    {
        [Fact]
        public void EmbeddedListingTransformLinksDirectoriesAndFilesBelowTheBaseUriAndSkipsDeleted()
        {
            var transform = new XslCompiledTransform();
            using (var stream = typeof(AONDAVResponseFormatter).Assembly.GetResourceStream("AONDAVDirectoryListing.xslt"))
            using (var reader = XmlReader.Create(stream))
                transform.Load(reader);

            var header = new XmlDocument();
            header.LoadXml("<header xmlns='dorleria:4322'><segment href='/'>$</segment><segment href='/apps'>apps</segment></header>");
            var args = new XsltArgumentList();
            args.AddParam("BaseURI", "", "/apps/");
            args.AddParam("Segments", "", header.DocumentElement);
            args.AddParam("Resources", "", ".basic-4645-resources");

            var cs = "<cs xmlns='quasadex:dorleria'><e n='index.html' k='file'><c><stream size='42'/></c></e><e n='chat' k='directory'/><e n='old.txt' k='delete'/></cs>";
            var output = new StringWriter();
            using (var writer = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = true }))
                transform.Transform(XmlReader.Create(new StringReader(cs)), args, writer);
            var html = output.ToString();

            Assert.Contains("href=\"/apps/chat/\"", html);
            Assert.Contains("href=\"/apps/index.html\"", html);
            Assert.Contains("42", html);
            Assert.Contains("href=\"/apps\"", html);
            Assert.DoesNotContain("old.txt", html);
        }
    }
}
