namespace Common.Tokens
{
    /// <summary>
    /// Marks punctuation tokens (colon, comma, dot, semicolon, question and exclamation marks).
    /// </summary>
    public interface Interpunction : TokenClass
    {
    }
}
