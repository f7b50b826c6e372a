/*
 * Builds a SimpleConditionList from condition elements that follow an opening parenthesis, and
 * appends each further element to that list.
 */
namespace Communication.Server.DAV.Conditions.Rules
{
    using System;

    using Common;
    using Common.ParserFramework;
    using Common.Tokens;
    using Communication.Server.DAV.Conditions.Elements;

    internal class ConditionListReductionRule : ReductionRule
    {
        private static Predicate[] Pattern1 = new Predicate[] { PredicateFactory.ClassType(typeof(SimpleConditionList)), PredicateFactory.ClassType(typeof(SimpleConditionListElement)) };

        private static Predicate[] Pattern2 = new Predicate[] { PredicateFactory.ClassType(typeof(ParenthesisLeft)), PredicateFactory.ClassType(typeof(SimpleConditionListElement)) };

        public override bool Apply(ReductionStack s, object la)
        {
            if (s.MatchRight(Pattern1))
            {
                // When the list is already on the stack, the new element is folded into it, so the
                // list and the element become one entry.
                s.Replace(2, s.Get<SimpleConditionList>(-2).Extend(s.Get<ConditionListElement>(-1)));
                return true;
            }
            else if (s.MatchRight(Pattern2))
            {
                // Only the element is replaced. The parenthesis stays below the new list, so later
                // elements match the first pattern instead.
                s.Replace(1, new SimpleConditionList(s.Get<ConditionListElement>(-1)));
                return true;
            }
            else { return false; }
        }
    }
}
