using System;
using System.Collections.Generic;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class CommandLineTests
    {
        [Fact]
        public void OptionsRunTheirRulesAndTheRestIsReturned()
        {
            var seen = new List<string>();
            var parser = new VersatileCommandLineParser()
                .WithOptionRule(0, a => seen.Add("v"), "-v", "--verbose")
                .WithOptionRule(1, a => seen.Add("a=" + a[0]), "-a");
            Assert.Equal(new[] { "x", "y z" }, parser.Parse(new[] { "-v", "x", "-a", "chat", "y z" }));
            Assert.Equal(new[] { "v", "a=chat" }, seen);
        }

        [Fact]
        public void UnknownOptionsAndMissingArgumentsAreRejected()
        {
            var parser = new VersatileCommandLineParser().WithOptionRule(1, a => { }, "-a");
            Assert.Throws<ArgumentException>(() => parser.Parse("--rsh"));
            Assert.Throws<ArgumentException>(() => parser.Parse("-a"));
            Assert.Throws<ArgumentException>(() => parser.AddOptionRule(0, "-b|-a", a => { }));
        }

        [Fact]
        public void WildcardsMatchWholeNamesIgnoringCase()
        {
            var r = WildcardFactory.BuildWildcardsFromList("*.txt; a?c");
            Assert.Matches(r, "README.TXT");
            Assert.Matches(r, "abc");
            Assert.DoesNotMatch(r, "abcd");
        }

        [Fact]
        public void ClassTypePredicatesAcceptSubclassesExactTypeDoesNot()
        {
            Assert.True(PredicateFactory.ClassType(typeof(Exception))(new ArgumentException()));
            Assert.False(PredicateFactory.ExactType(typeof(Exception))(new ArgumentException()));
            Assert.True(PredicateFactory.ClassTypes(typeof(string), typeof(int))(3));
        }
    }
}
