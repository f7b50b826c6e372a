namespace Communication.Interfaces
{
    /// <summary>
    /// Specifies a HTML directory listing format, typically used for HTTP-GET of
    /// directories.
    /// </summary>
    public sealed class DAVDirectoryListingFormat : DAVContentFormat
    {
    }
}
