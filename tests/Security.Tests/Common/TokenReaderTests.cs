using System;
using System.Linq;

using Common;
using Common.Exceptions;
using Common.ParserFramework;
using Common.Tokenization;
using Common.Tokenization.RuleSets;
using Common.Tokens;
using Common.Tokens.Xml;
using Communication.Server.DAV.Conditions;
using Communication.Server.DAV.Conditions.Elements;
using Serialization.MIME;

using Xunit;

namespace Security.Tests.Common
{
    public class TokenReaderTests
    {
        private const string StateToken = "urn:uuid:181d4fae-7d8c-11d0-a765-00a0c91e6bf2";

        private static string Describe(string text, bool omitwhitespace = true)
        {
            var reader = new TokenReader();
            reader.Settings.OmitWhitespace = omitwhitespace;
            return string.Join(" ", reader.Read(text).Select(t => t.GetType().Name + "(" + t.Value + ")"));
        }

        [Fact]
        public void ReadsADavIfHeaderIntoItsTokens()
        {
            Assert.Equal(
                "StartOfFile() ParenthesisLeft(() AngleBracketLeft(<) UrlString(" + StateToken + ") AngleBracketRight(>) "
                + "SquareBracketLeft([) DoubleQuotedString(I am an \"ETag\") SquareBracketRight(]) ParenthesisRight()) EndOfFile()",
                Describe("(<" + StateToken + "> [\"I am an \"\"ETag\"\"\"])"));
        }

        [Fact]
        public void TheDavConditionRulesReduceTheTokensToOneList()
        {
            var stack = new ReductionStack(new ConditionRuleCollection());
            foreach (var token in new TokenReader().Read("<http://www.example.com/specs/> (<" + StateToken + "> [\"etag\"])").Where(t => !(t is FileDelimiter)))
            {
                stack.Shift(token);
            }
            stack.Reduce(new EndOfFile());

            var list = Assert.IsType<TaggedList>(Assert.Single(stack));
            Assert.Equal("http://www.example.com/specs/", list.Resource.Value.Key);
            var conditions = list.GetAll().ToArray();
            Assert.Equal(StateToken, Assert.IsType<StateToken>(conditions[0]).Value.Key);
            Assert.Equal("etag", Assert.IsType<EntityTag>(conditions[1]).Value);
        }

        [Fact]
        public void SeparatorsBindByPriorityAndNumbersBeforeDashes()
        {
            // The MIME header parser reads "multipart/form-data" as one general string.
            Assert.Equal("StartOfFile() PathString(multipart/form-data) Semicolon(;) Identifier(charset) EqualSign(=) DashedString(utf-8) EndOfFile()",
                Describe("multipart/form-data; charset=utf-8"));
            Assert.Equal("StartOfFile() DecimalFraction(3.14) DottedString(a.b.c) EndOfFile()", Describe("3.14 a.b.c"));
        }

        [Fact]
        public void TheMimeHeaderParserReadsAContentType()
        {
            var parser = new HeaderParser("multipart/form-data; boundary=\"--a b\"; charset=utf-8");
            Assert.Equal("multipart/form-data", parser.Read<GeneralString>());
            Assert.True(parser.TryRead<Semicolon>());
            var attributes = parser.ReadAttributes();
            Assert.Equal("--a b", attributes["boundary"]);
            Assert.Equal("utf-8", attributes["charset"]);
        }

        [Fact]
        public void CommentsAndWhitespaceKeepTheirTextAndLocations()
        {
            var tokens = new TokenReader().Read("create // note\r\n  table /* a\n b */ x").ToArray();
            Assert.Equal(new[] { "StartOfFile", "Identifier", "SingleLineCComment", "Identifier", "MultiLineCComment", "Identifier", "EndOfFile" },
                tokens.Select(t => t.GetType().Name));
            Assert.Equal("// note", tokens[2].Value);
            Assert.Equal("/* a\n b */", tokens[4].Value);
            // "table" starts at offset 18, on the second line (1) in column 2.
            Assert.Equal(new[] { 18, 1, 2 }, new[] { tokens[3].Location.StartPosition, tokens[3].Location.Line, tokens[3].Location.Column });

            Assert.Equal("StartOfFile() Identifier(x) SingleLineCComment(// c) EndOfFile()", Describe("x // c"));
            Assert.Equal("StartOfFile() Identifier(a) InlineWhitespace( ) Identifier(b) EndOfFile()", Describe("a b", omitwhitespace: false));
        }

        [Fact]
        public void ReadsMarkupWithTheXmlRuleSet()
        {
            var tokens = new TokenReader(new DefaultRuleSetWithXml()).Read("say <p class='x'>hi<br/></p> end").ToArray();
            Assert.Equal(new[] { "StartOfFile", "Identifier", "XmlDocumentToken", "Identifier", "EndOfFile" }, tokens.Select(t => t.GetType().Name));
            var element = tokens[2].ToElements().OfType<XmlElement>().First();
            Assert.Equal("p", element.LocalName);
            Assert.Equal("x", element.Attributes.Single().Value);
        }

        [Theory]
        [InlineData("a \"open", typeof(TokenizerException))]
        [InlineData("a /* open", typeof(TokenizerException))]
        [InlineData("<p>open", typeof(XmlTokenException))]
        public void UnclosedQuotesCommentsAndElementsThrow(string text, Type expected)
        {
            Assert.Throws(expected, () => new TokenReader(new DefaultRuleSetWithXml()).Read(text));
        }

        [Fact]
        public void AnUnclosedBracketLeavesTheConditionUnreduced()
        {
            var stack = new ReductionStack(new ConditionRuleCollection());
            foreach (var token in new TokenReader().Read("(<" + StateToken + ">").Where(t => !(t is FileDelimiter)))
            {
                stack.Shift(token);
            }
            stack.Reduce(new EndOfFile());
            Assert.Equal(new[] { typeof(ParenthesisLeft), typeof(SimpleConditionList) }, stack.Select(e => e.GetType()));
        }
    }
}
