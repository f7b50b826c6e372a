using System.Linq;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class CommandDictionaryTests
    {
        private class ShowLogSyntax { }
        private class ShowLogFilesSyntax { }
        private class ShareLinkSyntax { }

        private static CommandDictionary Create()
        {
            var dictionary = new CommandDictionary();
            dictionary.AddTrimSuffixes("Syntax");
            // A type added twice counts once.
            Assert.Equal(3, dictionary.AddTypes(new[] { typeof(ShowLogSyntax), typeof(ShowLogFilesSyntax), typeof(ShareLinkSyntax), typeof(ShowLogSyntax) }));
            return dictionary;
        }

        [Fact]
        public void SelectsCommandsByAbbreviatedWordsBestRankFirst()
        {
            // "sh" is shared by show and share and stays with the shorter word.
            var selection = Create().Select(new[] { "sh", "lo" });
            Assert.False(selection.IsConclusive);
            Assert.Equal(new[] { "show-log", "show-log-files" }, selection.Results.Select(r => r.Name));
            Assert.Equal(new[] { "files" }, selection.Results.Last().RemainingNames);
        }

        [Fact]
        public void AnUnknownOrMisplacedWordMatchesNothing()
        {
            var dictionary = Create();
            Assert.True(dictionary.Select(new[] { "sha" }).IsConclusive);
            Assert.True(dictionary.Select(new[] { "x" }).NoMatch);
            Assert.True(dictionary.Select(new[] { "log", "log" }).NoMatch);
        }

        private class ListItemsSyntax { }
        private class LockItemsSyntax { }

        [Fact]
        public void APrefixSharedByWordsOfEqualLengthSelectsNothing()
        {
            var dictionary = new CommandDictionary();
            dictionary.AddTrimSuffixes("Syntax");
            dictionary.AddTypes(new[] { typeof(ListItemsSyntax), typeof(LockItemsSyntax) });

            Assert.True(dictionary.Select(new[] { "l" }).NoMatch);
            Assert.True(dictionary.Select(new[] { "li" }).IsConclusive);
        }
    }
}
