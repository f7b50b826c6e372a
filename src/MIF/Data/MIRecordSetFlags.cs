using System;

namespace MIF.Data
{
    /// <summary>
    /// Kind of a record set; the flags may combine.
    /// </summary>
    [Flags]
    public enum MIRecordSetFlags
    {
        None = 0,

        /// <summary>
        /// The records name nested collections that can be queried by path.
        /// </summary>
        Collection = 1,

        /// <summary>
        /// The set holds the one record that describes its source itself.
        /// </summary>
        SingleRecord = 2
    }
}
