namespace Common.ParserFramework
{
    /// <summary>
    /// Subclasses build match patterns with helpers such as ClassType, which come through
    /// PredicateFactory.
    /// </summary>
    public abstract class ReductionRule : PredicateFactory
    {
        /// <summary>
        /// Gets a string representation of the rule.
        /// </summary>
        public virtual string Name
        {
            // Defaults to the runtime type name, so each subclass reports its own name without
            // overriding.
            get { return GetType().Name; }
        }

        /// <summary>
        /// Applies the rule to the specified reduction stack and lookahead.
        /// </summary>
        /// <param name="s">The reduction stack.</param>
        /// <param name="la">The lookahead.</param>
        /// <returns>True for success.</returns>
        public abstract bool Apply(ReductionStack s, object la);
    }
}
