/*
 * Grows a UrlString by absorbing the token directly above it, one per application, and stops once
 * that token is a URL terminator, which stays on the stack.
 */
using Common.ParserFramework;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    class UrlCombinationRule : UrlReductionRule
    {
        static readonly Predicate[] Pattern1 = new Predicate[]{
            ClassType(typeof(UrlString)),
            ClassType(typeof(Token)),
        };

        public override bool Apply(ReductionStack s, object la)
        {
            if(s.MatchRight(Pattern1))
            {
                UrlString us = s.Get<UrlString>(-2);
                Token t = s.Get<Token>(-1);
                if (!IsTerminator(t))
                {
                    us.Extend(t);
                    s.Replace(2, us);
                    return true;
                }
            }
            return false;
        }
    }
}
