namespace Common.Tokens
{
    /// <summary>
    /// Marks tokens that may stand as a simple XML name (identifiers, dashed and dotted names).
    /// </summary>
    public interface XmlSimpleName : TokenClass
    {
    }
}
