namespace Communication.Client.SMTP.Implementation
{
    /// <summary>
    /// Marks a client state that wants a SentEvent each time the queued output has been written
    /// (the message body goes out chunk by chunk).
    /// </summary>
    public interface INotifyWriteCompletionRequested
    {
    }
}
