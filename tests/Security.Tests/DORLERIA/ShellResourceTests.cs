using System.IO;
using System.Text;
using System.Xml.Linq;
using Common;
using DORLERIA.Web.DAV;
using Xunit;

namespace Security.Tests.DORLERIA
{
    public class ShellResourceTests
    {
        static string ReadResource(string suffix)
        {
            using (var reader = new StreamReader(typeof(AONDAVResponseFormatter).Assembly.GetResourceStream(suffix)))
                return reader.ReadToEnd();
        }

        [Fact]
        public void HelpAndApplicationManifestAreEmbeddedUnderTheNamesTheShellLoads()
        {
            Assert.Contains("command-listing", ReadResource("help.txt"));

            var manifest = XDocument.Parse(ReadResource("application-chat.xml"));
            XNamespace m = "quasadex:schema:manifest";
            var asm = typeof(AONDAVResponseFormatter).Assembly.GetName().Name;
            Assert.Equal($"res4476:{asm}:application.chat.ui.zip", manifest.Root.Element(m + "CollectionURI").Value);
        }

        [Fact]
        public void ErrorPageCarriesTheStatusAndTheEncodedMessage()
        {
            var stream = new MemoryStream();
            new AONDAVResponseFormatter().ResultToHttpResponse(stream, "404 Not Found", new FileNotFoundException("no <file>"));
            var page = Encoding.UTF8.GetString(stream.ToArray());

            Assert.Contains("<title>404 Not Found</title>", page);
            Assert.Contains("no &lt;file&gt;", page);
        }
    }
}
