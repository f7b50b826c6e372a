namespace Scheduling
{
    /// <summary>
    /// Priority of a scheduled work item. Queues are served in ascending order of the value, so
    /// the first member is served first and Lowest last.
    /// </summary>
    public enum Priority
    {
        Highest,
        High,
        Normal,
        Low,
        Lowest
    }
}
