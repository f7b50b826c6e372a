/*
 * Turns an exact colon, slash, slash run on top of the stack into one UrlSeparator whose location
 * spans from the colon to the second slash.
 */
using Common.ParserFramework;
using Common.Tokens;
using Common.Tokenization.Locations;
using System;

namespace Common.Tokenization.Rules
{
    class UrlSeparatorRule : ReductionRule
    {
        static readonly Predicate[] Pattern = new Predicate[]
        {
            ExactType(typeof(SimpleColonSeparator)),
            ExactType(typeof(ForwardSlash)),
            ExactType(typeof(ForwardSlash))
        };
        public override bool Apply(ReductionStack s, object la)
        {
            if (s.MatchRight(Pattern))
            {
                // Both Get calls run as arguments before Replace, so the locations come from the
                // original three tokens.
                s.Replace(3, new UrlSeparator().WithLocation(new ImmutableTokenLocation(s.Get<Token>(-3), s.Get<Token>(-1))));
                return true;
            }
            return false;
        }
    }
}
