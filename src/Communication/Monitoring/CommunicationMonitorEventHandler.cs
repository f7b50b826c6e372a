namespace Communication.Monitoring
{
    /// <summary>
    /// Receives the events reported to the <see cref="CommunicationMonitor"/>.
    /// </summary>
    public delegate void CommunicationMonitorEventHandler(object sender, CommunicationMonitorEventArgs e);
}
