namespace Common.Tokenization.Attributes
{
    /// <summary>
    /// Priorities of <see cref="RegularExpressionAttribute"/>; a higher value is tried sooner.
    /// </summary>
    public static class Priority
    {
        /// <summary>
        /// The priority of most token patterns (the attribute's default).
        /// </summary>
        public const int Normal = 10;

        /// <summary>
        /// Tried before the normal patterns, for tokens that begin like one of them (3.14 before 3).
        /// </summary>
        public const int High = 20;
    }
}
