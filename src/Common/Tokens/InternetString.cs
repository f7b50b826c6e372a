namespace Common.Tokens
{
    /// <summary>
    /// Marks strings of internet syntax (URLs, dotted names, e-mail addresses); they are general strings too.
    /// </summary>
    public interface InternetString : GeneralString
    {
    }
}
