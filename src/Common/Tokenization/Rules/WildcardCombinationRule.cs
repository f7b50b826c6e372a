/*
 * Builds wildcard strings. A GeneralString or Separator next to a Wildcard, in either order,
 * becomes one WildcardString; after a Wildcard, an Atomic also qualifies. A WildcardString on the
 * stack absorbs each following Wildcard, GeneralString or Separator.
 */
using System;
using System.Linq;
using Common.ParserFramework;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    class WildcardCombinationRule : UrlReductionRule
    {
        static readonly Predicate[] Pattern0 = new Predicate[]{ClassTypes(typeof(WildcardString)), ClassTypes(typeof(Wildcard), typeof(GeneralString), typeof(Separator))};

        static readonly Predicate[] Pattern1 = new Predicate[]{ClassTypes(typeof(GeneralString), typeof(Separator)), ClassTypes(typeof(Wildcard))};

        static readonly Predicate[] Pattern2 = new Predicate[]{ClassTypes(typeof(Wildcard)), ClassTypes(typeof(GeneralString), typeof(Separator), typeof(Atomic))};

        public override bool Apply(ReductionStack s, object la)
        {
            // Tried first, so a token after an existing WildcardString extends it in place;
            // PopRight(1) then removes the absorbed token, and no Replace is needed.
            if (s.MatchRight(Pattern0))
            {
                s.TryGet(-2, out WildcardString ws);
                s.TryGet(-1, out Token t);
                ws.SetElements(ws.Elements.Concat(new Token[] { t}));
                s.PopRight(1);
                return true;
            }
            else if (s.MatchRight(Pattern1) || s.MatchRight(Pattern2))
            {
                Token t1 = s.Get<Token>(-2);
                Token t2 = s.Get<Token>(-1);
                s.Replace(2, new WildcardString(t1, t2));
                return true;
            }
            return false;
        }
    }
}
