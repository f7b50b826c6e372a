using System;
using System.Linq;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class StringExtensionsTests
    {
        [Fact]
        public void QuoteInEachFormat()
        {
            Assert.Equal("'it''s'", "it's".Quote());
            Assert.Equal("'it''s'", "it's".Quote(QuoteFormat.SingleQuoteEscapeDuplicate));
            Assert.Equal("<a.b@host>", "a.b@host".Quote(QuoteFormat.RFC822AddrSpec));
            Assert.Equal("[a]]b]", "a]b".SQLIDQuote());
            Assert.Equal("\"C:\\a \"\"b\"\"\"", "C:\\a \"b\"".QuoteHeavy());
            Assert.Equal("\"a\\\\b\\\"c\\n\\001\"", "a\\b\"c\n\u0001".CQuote());
            Assert.Throws<ArgumentNullException>(() => ((string)null).Quote());
        }

        [Fact]
        public void QuotedFilterValueSelectsTheRowItNames()
        {
            // MessageSpooler and the notification store build DataView filters with Quote.
            var table = new System.Data.DataTable();
            table.Columns.Add("Name");
            table.Rows.Add("it's");
            table.Rows.Add("its");
            Assert.Single(table.Select("Name = " + "it's".Quote()));
        }

        [Fact]
        public void SeparatorListJoinsWithTheGivenDelimiterOrComma()
        {
            Assert.Equal("1, 2, 3", new[] { 1, 2, 3 }.ToSeparatorList());
            Assert.Equal("a, , c", new[] { "a", null, "c" }.ToSeparatorList(null));
            Assert.Equal("a\nb", StringExtensions.ToSeparatorList(new[] { "a", "b" }, "\n"));
            Assert.Equal("", Enumerable.Empty<string>().ToSeparatorList(delimiter: " "));
        }
        [Fact]
        public void TrimmingRemovesOnlyAnAffixThatIsPresent()
        {
            Assert.Equal("READ", "ChatReadOperation".TrimPrefix("Chat").TrimSuffix("Operation").ToUpper());
            Assert.Equal("Stage", "Stage".TrimPrefix("Lock").TrimSuffix("Function"));
            Assert.Equal("aa", "aaa".TrimSuffix("a"));
        }

        [Fact]
        public void TheOneAndOnlyRejectsNoneAndSeveral()
        {
            Assert.Equal(7, new[] { 7 }.TheOneAndOnly());
            Assert.Throws<InvalidOperationException>(() => new int[0].TheOneAndOnly());
            Assert.Throws<InvalidOperationException>(() => new[] { 1, 2 }.TheOneAndOnly());
        }
    }
}
