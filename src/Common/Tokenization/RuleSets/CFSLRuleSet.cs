using System.Collections.Generic;
using Common.ParserFramework;
using Common.Tokenization.Rules;

namespace Common.Tokenization.RuleSets
{
    /// <summary>
    /// The rules of the default token reader for C-family source and structured lines: comments
    /// (// and /* */), URLs, separated strings, wildcards and quoted strings.
    /// </summary>
    public class CFSLRuleSet : TokenizerRuleSet
    {
        private static readonly List<ReductionRule> _rules = new List<ReductionRule>()
        {
            new UrlSeparatorRule(),
            new CommentStartRule(),
            new SeparatorCoercionRule(),
            new WildcardCombinationRule(),
            new QuoteStartRule()
        };

        protected override IEnumerable<ReductionRule> Rules => _rules;
    }
}
