namespace Common.Tokenization
{
    /// <summary>
    /// How strongly a separator binds its neighbours; a string joined by a stronger separator is
    /// combined first (in a/b.c, b.c first). Tokens that are no separator bind nothing.
    /// </summary>
    public enum SeparatorPriority
    {
        None = 0,
        Path,
        Colon,
        Dash,
        Dot
    }
}
