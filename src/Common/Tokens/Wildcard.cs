namespace Common.Tokens
{
    /// <summary>
    /// Marks tokens that stand for any text in a pattern (asterisk, question mark).
    /// </summary>
    public interface Wildcard : TokenClass
    {
    }
}
