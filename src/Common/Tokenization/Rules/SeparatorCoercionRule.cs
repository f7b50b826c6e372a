/*
 * Merges tokens around separators. GeneralString, Separator, GeneralString on top become one token
 * from the separator's CombineTokens, but only when that separator's priority is at least the
 * lookahead's; otherwise the stack is left unchanged. A UrlString result switches to the URL rule
 * set unless the lookahead ends a URL or that set is already active. An Identifier directly
 * followed by a Number becomes a DashedString with an empty middle token.
 */
using Common.ParserFramework;
using Common.Tokenization.RuleSets;
using Common.Tokens;
using System;
using System.Linq;

namespace Common.Tokenization.Rules
{
    class SeparatorCoercionRule : UrlReductionRule
    {
        static readonly Predicate[] Pattern1 = new Predicate[]
        {
            ClassType(typeof(GeneralString)),
            ClassType(typeof(Separator)),
            ClassType(typeof(GeneralString))
        };

        static readonly Predicate[] Pattern2 = new Predicate[]{
            ClassType(typeof(Identifier)),
            ClassType(typeof(Number)),
        };

        public override bool Apply(ReductionStack s, object la)
        {
            bool hit = false;
            Separator sep;
            SeparatorPriority priority;
            if (s.MatchRight(Pattern1))
            {
                // The lookahead is cast to Token, so it must be one whenever the first pattern
                // matches.
                SeparatorPriority newpriority = ((Token)la).GetSeparatorPriority();
                sep = s.Get<Separator>(-2);
                priority = sep.GetSeparatorPriority();
                if (priority >= newpriority)
                {
                    Token newtoken;
                    newtoken = sep.CombineTokens(s.Skip(s.Count - 3).OfType<Token>());
                    s.Replace(3, newtoken);
                    if (newtoken is UrlString && !IsTerminator(la) && !(s.Top is UrlRuleSet))
                    {
                        s.PushRules(new UrlRuleSet());
                        s.EndReduce(false);
                    }
                    hit = true;
                }
				if (hit) { return true; }
            }
            else if (s.MatchRight(Pattern2))
            {
                var left = s.Get<Token>(-2);
                var right = s.Get<Number>(-1);
                var newtoken = new DashedString(left, new EmptyToken(), right);
                s.Replace(2, newtoken);
                return true;
            }
			return false;
        }
    }
}
