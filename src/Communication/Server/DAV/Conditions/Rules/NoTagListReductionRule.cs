/*
 * A parser reduction that builds untagged lists on top of the reduction stack. A parenthesised
 * simple condition list becomes a NoTagList, and two adjacent NoTagLists merge into one. It
 * returns false, leaving the stack untouched, when neither pattern matches its top.
 */
using System;

using Common;
using Common.ParserFramework;
using Common.Tokens;

using Communication.Server.DAV.Conditions.Elements;

namespace Communication.Server.DAV.Conditions.Rules
{
    internal class NoTagListReductionRule : ReductionRule
    {
        private static Predicate[] Pattern1 =
        {
            PredicateFactory.ClassType(typeof(ParenthesisLeft)),
            PredicateFactory.ClassType(typeof(Elements.SimpleConditionList)),
            PredicateFactory.ClassType(typeof(ParenthesisRight))
        };

        private static Predicate[] Pattern2 =
        {
            PredicateFactory.ClassType(typeof(Elements.NoTagList)),
            PredicateFactory.ClassType(typeof(Elements.NoTagList))
        };

        /// <summary>
        /// Attempt to match a pattern and return a value indicating whether a reduction took place.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="la">one token look-ahead.</param>
        /// <returns></returns>
        public override bool Apply(ReductionStack s, object la)
        {
            if (s.MatchRight(Pattern1)) {
                // Index -2 is the middle of the three matched items, the list between the
                // parentheses; all three stack items are replaced by one NoTagList.
                s.Replace(3, new NoTagList(s.Get<SimpleConditionList>(-2)));
                return true;
            } else if (s.MatchRight(Pattern2)) {
                // The left list absorbs the right one's children and replaces both, so "(a)(b)"
                // ends as one NoTagList holding both simple lists.
                s.Replace(2, s.Get<NoTagList>(-2).Extend(s.Get<NoTagList>(-1)));
                return true;
            } else {
                return false;
            }
        }
    }
}
