namespace Common.Tokenization
{
    /// <summary>
    /// Where a token stands in its source: the source's URI, the zero-based line and column of its
    /// start, and its character range.
    /// </summary>
    public interface ITokenLocation
    {
        string BaseURI { get; }
        int Line { get; }
        int Column { get; }
        int StartPosition { get; }
        int EndPosition { get; }
    }
}
