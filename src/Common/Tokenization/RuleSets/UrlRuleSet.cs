using System.Collections.Generic;
using Common.ParserFramework;
using Common.Tokenization.Rules;

namespace Common.Tokenization.RuleSets
{
    /// <summary>
    /// In force after a URL has begun: every token up to a terminator joins the URL.
    /// </summary>
    public class UrlRuleSet : TokenizerRuleSet
    {
        private static readonly List<ReductionRule> _rules = new List<ReductionRule>()
        {
            new UrlCombinationRule(),
            new UrlTerminationRule()
        };

        protected override IEnumerable<ReductionRule> Rules => _rules;

        /// <summary>
        /// The end of input ends the URL.
        /// </summary>
        public override void EndOfInput(TokenizerReductionStack stack)
        {
            stack.PopRules();
        }
    }
}
