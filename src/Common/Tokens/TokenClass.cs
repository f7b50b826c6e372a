namespace Common.Tokens
{
    /// <summary>
    /// Root of the marker interfaces that class token types across their hierarchy; TokenKindFactory maps these too.
    /// </summary>
    public interface TokenClass
    {
    }
}
