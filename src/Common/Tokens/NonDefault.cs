namespace Common.Tokens
{
    /// <summary>
    /// Marks token types left out of the default tokenizer expression; a rule set adds them where they apply (escape sequences inside quotes).
    /// </summary>
    public interface NonDefault : TokenClass
    {
    }
}
