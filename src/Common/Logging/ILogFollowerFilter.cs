namespace Common.Logging
{
    /// <summary>
    /// A follower that takes only messages at or above its minimum severity.
    /// </summary>
    public interface ILogFollowerFilter
    {
        LogSeverity MinimumSeverity { get; set; }
    }
}
