using System;
using System.IO;
using System.Text;

using Common.Html;
using Common.Html.Elements;
using Serialization.HTML;

using Xunit;

namespace Security.Tests.Common
{
    public class HtmlWriterTests
    {
        [Fact]
        public void WritesNestedElementsWithEscapedTextAndAttributes()
        {
            var output = new MemoryStream();
            var writer = new BrowserHtmlWriter(output);
            var div = new Div { Class = "a&b" };
            using (new HtmlContainer(writer, div))
            {
                using (new HtmlContainer(writer, new Hyperlink().WithAttribute("href", "/x?a=1&b=\"2\"")))
                    writer.WriteText("1 < 2 & <b>");
                writer.WriteRaw("<br/>");
            }

            var html = Encoding.UTF8.GetString(output.ToArray());
            Assert.Contains("<div class=\"a&amp;b\">", html);
            Assert.Contains("<a href=\"/x?a=1&amp;b=&quot;2&quot;\">1 &lt; 2 &amp; &lt;b&gt;</a>", html);
            Assert.Contains("<br/>", html);
            Assert.EndsWith("</div>", html.TrimEnd());
        }

        [Fact]
        public void EndingAnOuterElementClosesTheInnerOnesAndAnUnopenedOneThrows()
        {
            var output = new MemoryStream();
            var writer = new BrowserHtmlWriter(output);
            var section = writer.Begin(new Section());
            writer.Begin(new Span());
            writer.End(section);

            Assert.Null(writer.Current);
            Assert.EndsWith("<section>\n  <span />\n</section>", Encoding.UTF8.GetString(output.ToArray()).Replace("\r\n", "\n"));
            Assert.Throws<InvalidOperationException>(() => writer.End(new Span()));
        }

        [Fact]
        public void TheCompactifierKeepsTheElementThatFollowsAStyle()
        {
            var text = new StringWriter();
            using (var reader = System.Xml.XmlReader.Create(new StringReader("<html><head><style>a{}</style><title>t</title></head></html>")))
            using (var writer = System.Xml.XmlWriter.Create(text, new System.Xml.XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new HtmlCompactifier().Execute(reader, writer);
            }

            Assert.Equal("<html><head><style>a{}</style><title>t</title></head></html>", text.ToString());
        }
    }
}
