using System;

namespace MIF.Data.RecordSets
{
    /// <summary>
    /// Display flags of a column.
    /// </summary>
    [Flags]
    public enum MIColumnFlags
    {
        None = 0,

        /// <summary>
        /// The column is not shown by default.
        /// </summary>
        Hidden = 1
    }
}
