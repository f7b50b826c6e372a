namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Values run in order from not started through pending to failed or completed.
    /// </summary>
    public enum SynchronizationState
    {
        NotStarted = 0,
        Pending = 1,
        Failed = 2,
        Completed = 3,
        /// <summary>
        /// The local node: it is not synchronized with itself.
        /// </summary>
        Registered = 4
    }
}
