/*
 * A parser reduction for tagged lists. A state token followed by an untagged list starts a
 * TaggedList, and later untagged lists are folded into it. A state token alone in parentheses
 * becomes an untagged list instead.
 */
using System;

using Common;
using Common.ParserFramework;
using Common.Tokens;

using Communication.Server.DAV.Conditions.Elements;

namespace Communication.Server.DAV.Conditions.Rules
{
    internal class TaggedListReductionRule : ReductionRule
    {
        private static Predicate[] Pattern1 =
        {
            PredicateFactory.ClassType(typeof(Elements.StateToken)),
            PredicateFactory.ClassType(typeof(Elements.NoTagList))
        };

        private static Predicate[] Pattern2 =
        {
            PredicateFactory.ClassType(typeof(TaggedList)),
            PredicateFactory.ClassType(typeof(Elements.NoTagList))
        };

        private static Predicate[] Pattern3 =
        {
            PredicateFactory.ClassType(typeof(ParenthesisLeft)),
            PredicateFactory.ClassType(typeof(Elements.StateToken)),
            PredicateFactory.ClassType(typeof(ParenthesisRight))
        };

        public override bool Apply(ReductionStack s, object la)
        {
            // Pattern1 is tested first, so a state token directly before a NoTagList is always
            // read as the resource tag, not as a condition.
            if (s.MatchRight(Pattern1)) {
                s.Replace(2, new TaggedList(s.Get<StateToken>(-2)).Extend(s.Get<NoTagList>(-1)));
                return true;
            } else if (s.MatchRight(Pattern2)) {
                // Each NoTagList following a TaggedList is folded into it, keeping one list per
                // resource.
                s.Replace(2, s.Get<TaggedList>(-2).Extend(s.Get<NoTagList>(-1)));
                return true;
            } else if (s.MatchRight(Pattern3)) { // (([...]))
                // The token is wrapped in a SimpleConditionList because NoTagList is built only
                // from such lists.
                s.Replace(3, new NoTagList(new SimpleConditionList(s.Get<StateToken>(-2))));
                return true;
            } else {
                return false;
            }
        }
    }
}
