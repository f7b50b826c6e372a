namespace Common.Logging
{
    /// <summary>
    /// A follower that prints in a chosen format.
    /// </summary>
    public interface ILogFollowerFormat
    {
        LogPrinterFormat Format { get; set; }
    }
}
