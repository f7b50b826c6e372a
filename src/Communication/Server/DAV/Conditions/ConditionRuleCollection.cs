/*
 * Supplies the reduction rules used to parse condition expressions: seven rules, held in one
 * static list that every instance shares.
 */
namespace Communication.Server.DAV.Conditions
{
    using System.Collections.Generic;
    using Common.ParserFramework;
    using Communication.Server.DAV.Conditions.Rules;

    internal class ConditionRuleCollection : ReductionRuleCollection
    {
        private static List<ReductionRule> _rules = new List<ReductionRule>()
        {
            new CodedURLReductionRule(),
            new StateTokenReductionRule(),
            new EntityTagReductionRule(),
            new ConditionListReductionRule(),
            new NoTagListReductionRule(),
            new TaggedListReductionRule(),
            new InvertReductionRule()
        };

        /// <summary>
        /// Ignores both the stack and the lookahead, and returns the same list in the same order on
        /// every call.
        /// </summary>
        public override IEnumerable<ReductionRule> Select(ReductionStack stack, object lookahead)
        {
            return _rules;
        }
    }
}
