using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Xsl;

using Applications.Chat.App;
using Common;

using Xunit;

namespace Security.Tests.Chat
{
    /// <summary>
    /// The resources the program loads by name from its own assembly.
    /// </summary>
    public class ResourceTests
    {
        private static Stream Open(string name) => typeof(StatusForm).Assembly.GetResourceStream(name);

        [Fact]
        public void TrayIconLoads()
        {
            // SyroTixApplicationContext loads it before Main's try block: a bad icon ends the program.
            using (var s = Open("syrotix.ico"))
            using (var icon = new Icon(s))
            {
                Assert.True(icon.Width > 0);
            }
        }

        [Fact]
        public void ErrorScreenHasTheSummaryPlaceholder()
        {
            using (var r = new StreamReader(Open("ErrorScreen.html")))
            {
                Assert.Contains("${ErrorSummary}", r.ReadToEnd());
            }
        }

        [Fact]
        public void ChatItemTransformKeepsTheConvertedBody()
        {
            var transform = new XslCompiledTransform();
            using (var x = XmlReader.Create(Open("ChatItemHtmlTransform.xslt")))
            {
                transform.Load(x);
            }
            var doc = new XmlDocument();
            doc.LoadXml("<div class=\"PHTML\" data-permissions=\"read\"><p>hello <a href=\"x\">x</a></p></div>");
            var output = new StringWriter();
            transform.Transform(doc, null, output);

            Assert.Equal(doc.OuterXml, output.ToString());
        }

        [Fact]
        public void ChatUIZipHoldsTheSyroTixPage()
        {
            using (var zip = new ZipArchive(Open("application.chat.ui.zip")))
            using (var r = new StreamReader(zip.GetEntry("index.html").Open()))
            {
                var page = r.ReadToEnd();
                Assert.Contains("<title>SyroTix</title>", page);
                Assert.Contains("UIStatusIndication", page);
            }
        }
    }
}
