namespace Common
{
    /// <summary>
    /// A test on one item, such as an entry of a reduction stack; <see cref="PredicateFactory"/> makes
    /// the usual ones.
    /// </summary>
    public delegate bool Predicate(object argument);
}
