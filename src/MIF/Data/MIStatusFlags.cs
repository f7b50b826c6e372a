using System;

namespace MIF.Data
{
    /// <summary>
    /// Role of the process that sends a status message.
    /// </summary>
    [Flags]
    public enum MIStatusFlags
    {
        None = 0,

        /// <summary>
        /// The sender provides management information to clients.
        /// </summary>
        Provider = 1
    }
}
