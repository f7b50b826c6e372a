namespace Communication.Interfaces
{
    /// <summary>
    /// Specifies the default content format (i.e. MIME + version).
    /// </summary>
    public sealed class DAVDefaultFormat : DAVContentFormat
    {}
}
