namespace Communication.Monitoring
{
    /// <summary>
    /// The outcome a communication entity reports; anything but Success marks the entry failed.
    /// </summary>
    public enum CommunicationMonitorEventCode
    {
        Success,
        ConnectionFailed,
    }
}
