namespace Common.Tokens
{
    /// <summary>
    /// Marks tokens that carry a word or value: identifiers, numbers, quoted and separated strings.
    /// </summary>
    public interface GeneralString : TokenClass
    {
    }
}
