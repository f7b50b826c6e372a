namespace Common.Logging
{
    /// <summary>
    /// Receives the messages submitted to the log context it was added to.
    /// </summary>
    public interface ILogFollower
    {
        void Submit(ILogMessage log, LogMessageSubmitOptions options);
    }
}
