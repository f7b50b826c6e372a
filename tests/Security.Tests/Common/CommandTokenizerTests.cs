using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class CommandTokenizerTests
    {
        [Fact]
        public void SplitsOnBlanksAndKeepsQuotedTextTogether()
        {
            Assert.Equal(new[] { "mount", "my dir", "it's", "" },
                new CommandTokenizer().Split("mount  \"my dir\"\t\"it's\" ''"));
        }

        [Fact]
        public void AnUnclosedQuoteRunsToTheEnd()
        {
            Assert.Equal(new[] { "echo", "a 'b" }, new CommandTokenizer().Split("echo \"a 'b"));
        }
    }
}
