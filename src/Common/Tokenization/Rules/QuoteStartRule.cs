/*
 * On a quote lookahead, pushes a QuotedString opened by that quote and a content rule set bound to
 * it, flagging XML when an XmlRuleSet is on top of the rule stack.
 */
using Common.ParserFramework;
using Common.Tokenization.RuleSets;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    public class QuoteStartRule : ReductionRule
    {
        public override bool Apply(ReductionStack s, object la)
        {
            var stack = (TokenizerReductionStack)s;
            if(la is Quote)
            {
                Quote q = (Quote)la;
                bool xml = stack.Top is XmlRuleSet;
                stack.Push(QuotedString.Create(q));
                stack.PushRules(new QuotedContentRuleSet(q, xml));
                stack.EndReduce(true);
                return true;
            }
            return false;
        }
    }
}
