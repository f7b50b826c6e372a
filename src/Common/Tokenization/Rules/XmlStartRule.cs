using Common.ParserFramework;
using Common.Tokenization.RuleSets;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    /// <summary>
    /// An angle bracket followed by a name, a slash, an exclamation or a question mark opens
    /// markup: the XML rules are pushed.
    /// </summary>
    class XmlStartRule : ReductionRule
    {
        public override bool Apply(ReductionStack s, object la)
        {
            if (s.Match<AngleBracketLeft>(-1) && !(s.Top is XmlRuleSet)
                && (la is XmlSimpleName || la is ForwardSlash || la is ExclamationMark || la is QuestionMark))
            {
                s.PushRules(new XmlRuleSet());
                s.EndReduce(false);
                return true;
            }
            return false;
        }
    }
}
