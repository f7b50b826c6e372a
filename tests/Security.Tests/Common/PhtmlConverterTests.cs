using System;
using System.IO;
using System.Linq;
using System.Text;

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
        public void SummaryDropsTagsAndCollapsesWhitespace()
        {
            Assert.Equal(" a b c", new SummaryBuilder().WithContent("<b>a</b>\n b").WithContent(" c").GetSummary());
            Assert.Null(new SummaryBuilder().GetSummary());
        }
    }
}
