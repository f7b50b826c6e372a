using System;

using Common;
using Common.ParserFramework;
using Common.Tokens;

using Communication.Server.DAV.Conditions.Elements;

namespace Communication.Server.DAV.Conditions.Rules
{
    /// <summary>
    /// Reduces "&lt;" CodedURL "&gt;" into a StateToken; the angle brackets are dropped and only
    /// the CodedURL is kept.
    /// </summary>
    internal class StateTokenReductionRule : ReductionRule
    {
        private static Predicate[] Pattern =
        {
            PredicateFactory.ClassType(typeof(AngleBracketLeft)),
            PredicateFactory.ClassType(typeof(CodedURL)),
            PredicateFactory.ClassType(typeof(AngleBracketRight))
        };

        /// <summary>
        /// Attempt to match a pattern and return a value indicating whether a reduction took place.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="la">one token look-ahead.</param>
        /// <returns></returns>
        public override bool Apply(ReductionStack s, object la)
        {
            if (s.MatchRight(Pattern)) {
                // Index -2 picks the CodedURL between the two brackets.
                s.Replace(3, new StateToken(s.Get<CodedURL>(-2)));
                return true;
            } else {
                return false;
            }
        }
    }
}
