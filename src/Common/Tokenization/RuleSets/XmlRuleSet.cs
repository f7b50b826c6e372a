using System.Collections.Generic;
using Common.Exceptions;
using Common.ParserFramework;
using Common.Tokenization.Rules;

namespace Common.Tokenization.RuleSets
{
    /// <summary>
    /// In force inside markup: tags become XML nodes, quoted attribute values are read as quotes
    /// in XML, and the outermost element, once closed, becomes one XML document token.
    /// </summary>
    public class XmlRuleSet : TokenizerRuleSet
    {
        private static readonly List<ReductionRule> _rules = new List<ReductionRule>()
        {
            new XmlTagRule(),
            new XmlDocumentRule(),
            new XmlEndRule(),
            new QuoteStartRule()
        };

        protected override IEnumerable<ReductionRule> Rules => _rules;

        public override void EndOfInput(TokenizerReductionStack stack)
        {
            throw new XmlTokenException("E2252-23: XML element was not closed at the end of input.");
        }
    }
}
