using System.Collections.Generic;

namespace Common.ParserFramework
{
    /// <summary>
    /// Provides criteria for choosing a subset of reduction rules.
    /// </summary>
    public abstract class ReductionRuleCollection
    {
        /// <summary>
        /// Gets a set of rules based on the specified stack and lookahead.
        /// </summary>
        /// <param name="stack">The reduction stack.</param>
        /// <param name="lookahead">The lookahead.</param>
        /// <returns>An ordered collection of reduction rules, the ordering of which indicates priority and precedence.</returns>
        public abstract IEnumerable<ReductionRule> Select(ReductionStack stack, object lookahead);
    }
}
