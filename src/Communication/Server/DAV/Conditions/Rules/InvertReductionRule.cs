/*
 * Wraps a condition element that follows the identifier "not" in an Invert, replacing both stack
 * entries.
 */
namespace Communication.Server.DAV.Conditions.Rules
{
    using Common.ParserFramework;
    using Common.Tokens;
    using Communication.Server.DAV.Conditions.Elements;

    internal class InvertReductionRule : ReductionRule
    {
        public override bool Apply(ReductionStack s, object la)
        {
            // The count is checked before the entry at -2 is read. Each failing test returns false
            // and leaves the stack unchanged.
            if (s.Count < 2)
            {
                return false;
            }
            else if (!(s.TryGet(-2, out Identifier identifier)) || !identifier.Match("not"))
            {
                return false;
            }
            else if (!(s.TryGet(-1, out SimpleConditionListElement sle)))
            {
                return false;
            }
            else
            {
                s.Replace(2, new Invert(sle));
                return true;
            }
        }
    }
}
