namespace Common.Logging
{
    /// <summary>
    /// How a follower prints a message: the header only (minimal) or with its body (extended).
    /// Unspecified defers to the submit options and then to <see cref="Log.DefaultFormat"/>.
    /// </summary>
    public enum LogPrinterFormat
    {
        unspecified,
        minimal,
        extended,
    }
}
