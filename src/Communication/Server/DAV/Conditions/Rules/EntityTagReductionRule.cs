/*
 * Reduces a GeneralString enclosed in square brackets to an EntityTag.
 */
namespace Communication.Server.DAV.Conditions.Rules
{
    using Common;
    using Common.ParserFramework;
    using Common.Tokens;
    using Communication.Server.DAV.Conditions.Elements;

    internal class EntityTagReductionRule : ReductionRule
    {
        private static Predicate[] Pattern3 = new Predicate[] {
            PredicateFactory.ClassType(typeof(SquareBracketLeft)), PredicateFactory.ClassType(typeof(GeneralString)), PredicateFactory.ClassType(typeof(SquareBracketRight))
        };

        public override bool Apply(ReductionStack s, object la)
        {
            if (s.MatchRight(Pattern3))
            {
                // All three entries are replaced, but only the middle token at -2 goes into the
                // EntityTag, so both brackets are dropped.
                s.Replace(3, new EntityTag(s.Get<Token>(-2)));
                return true;
            }
            else { return false; }
        }
    }
}
