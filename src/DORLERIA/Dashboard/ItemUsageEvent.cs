namespace DORLERIA.Dashboard
{
    /// <summary>
    /// What happened to an item that is reported to the dashboard manager.
    /// </summary>
    public enum ItemUsageEvent : int
    {
        /// <summary>
        /// The item was received (e.g. a message captured by the message spooler).
        /// </summary>
        Receive,

        /// <summary>
        /// The item was read by the user.
        /// </summary>
        Read,
    }
}
