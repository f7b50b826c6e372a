/*
 * Merges string and separator tokens at the right end of the reduction stack into one CodedURL,
 * growing it one token at a time on either side.
 */
namespace Communication.Server.DAV.Conditions.Rules
{
    using System.Linq;

    using Common;
    using Common.ParserFramework;
    using Common.Tokens;
    using Communication.Server.DAV.Conditions.Elements;

    internal class CodedURLReductionRule : ReductionRule
    {
        private static Predicate[] Pattern1 = new Predicate[] { PredicateFactory.ClassType(typeof(GeneralString)), PredicateFactory.ClassType(typeof(GeneralString)) };

        private static Predicate[] Pattern2 = new Predicate[] { PredicateFactory.ClassType(typeof(GeneralString)), PredicateFactory.ClassType(typeof(SimpleColonSeparator)) };

        private static Predicate[] Pattern3 = new Predicate[] { PredicateFactory.ClassType(typeof(CodedURL)), PredicateFactory.ClassTypes(typeof(GeneralString), typeof(DashSeparator), typeof(SimpleColonSeparator)) };

        private static Predicate[] Pattern4 = new Predicate[] { PredicateFactory.ClassType(typeof(GeneralString))};

        private static Predicate[] Pattern5 = new Predicate[] { PredicateFactory.ClassTypes(typeof(PathSeparator), typeof(DashSeparator), typeof(SimpleColonSeparator)), PredicateFactory.ClassType(typeof(CodedURL)) };

        /// <summary>
        /// The branches are tried in order, and at most one reduction happens per call; the result
        /// says whether the stack changed. For example, a stack ending GeneralString,
        /// SimpleColonSeparator becomes one CodedURL, and a GeneralString pushed after it is then
        /// appended by the second branch.
        /// </summary>
        public override bool Apply(ReductionStack s, object la)
        {
            var reduced = true;
            if (s.MatchRight(Pattern1) || s.MatchRight(Pattern2))
            {
                s.Replace(2, new CodedURL(s.Get<Token>(-2)).Extend(s.Get<Token>(-1)));
            }
            else if (s.MatchRight(Pattern3))
            {
                s.Replace(2, s.Get<CodedURL>(-2).Extend(s.Get<Token>(-1)));
            }
            else if (la is AngleBracketRight && s.MatchRight(Pattern4))
            {
                // A lone string is wrapped only when a closing angle bracket comes next.
                s.Replace(1, new CodedURL(s.Get<Token>(-1)));
            }
            else if (s.MatchRight(Pattern5))
            {
                // A separator to the left of a CodedURL is prepended to it.
                s.Replace(2, s.Get<CodedURL>(-1).Prepend(s.Get<Token>(-2)));
            }
            else { reduced = false; }
            return reduced;
        }
    }
}
