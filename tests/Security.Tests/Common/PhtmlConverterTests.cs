using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

using Presentation.PHTML;

using Xunit;

namespace Security.Tests.Common
{
    public class PhtmlConverterTests
    {
        private static Stream Html(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void TranslatesRelativeLinksAndLeavesTheOthers()
        {
            var output = new MemoryStream();
            var links = new PhtmlConverter().TranslateLinks(
                Html("<html><body><a href=\"page.html\">p</a><img src=\"http://127.0.0.1/i.png\"><a name=\"x\">n</a></body></html>"),
                link => link.IsRelative ? "/base/" + link.URI : null,
                output);

            var html = Encoding.UTF8.GetString(output.ToArray());
            Assert.Contains("<a href=\"/base/page.html\">p</a>", html);
            Assert.Contains("src=\"http://127.0.0.1/i.png\"", html);
            Assert.Equal(new[] { "A", "IMG" }, links.Select(e => e.HtmlTag));
            Assert.Equal(new[] { true, false }, links.Select(e => e.WasModified));
        }

        [Fact]
        public void TheContentCopyKeepsEntityTextAndPagesWithNamespaceAttributes()
        {
            var output = new MemoryStream();
            new PhtmlConverter().ConvertToPHTML(
                Html("<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:lang=\"en\"><body><p>Fish &amp; Chips</p></body></html>"), output);

            output.Position = 0;
            var doc = new System.Xml.XmlDocument();
            doc.Load(output);
            Assert.Equal("Fish & Chips", doc.SelectSingleNode("//p").InnerText);
        }

        [Fact]
        public async Task ReadsSiteInfoFromTheMetaElementsOfTheHead()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                var serve = listener.GetContextAsync().ContinueWith(t =>
                {
                    var page = Encoding.UTF8.GetBytes("<html><head><title>t</title><meta property=\"og:title\" content=\"Fish &amp; Chips\">"
                        + "<meta name=\"description\" content=\"plain\"></head><body><meta property=\"og:image\" content=\"x.png\"></body></html>");
                    t.Result.Response.ContentType = "text/html";
                    t.Result.Response.OutputStream.Write(page, 0, page.Length);
                    t.Result.Response.Close();
                });

                var info = await SiteInfoReader.GetSiteInfo(new Uri($"http://127.0.0.1:{port}/page"));
                await serve;

                Assert.Equal("Fish & Chips", info.title);
                Assert.Equal("plain", info.description);
                Assert.Null(info.image);
            }
        }

        [Fact]
        public void SummaryDropsTagsAndCollapsesWhitespace()
        {
            Assert.Equal(" a b c", new SummaryBuilder().WithContent("<b>a</b>\n b").WithContent(" c").GetSummary());
            Assert.Null(new SummaryBuilder().GetSummary());
        }
    }
}
