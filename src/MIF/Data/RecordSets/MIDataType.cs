namespace MIF.Data.RecordSets
{
    /// <summary>
    /// Data type of a column, which also tells how its values are written in a frame.
    /// </summary>
    public enum MIDataType
    {
        /// <summary>
        /// No mapping; a member of this type is not accepted as a column.
        /// </summary>
        Unspecified = 0,

        MI_INT32,

        MI_INT64,

        MI_DATETIME,

        MI_BOOLEAN,

        MI_DOUBLE,

        MI_TIMESPAN,

        MI_STRING,

        MI_BINARY,

        MI_STRING_LIST,

        /// <summary>
        /// An exception, carried as an <see cref="MIErrorInfo"/> tree.
        /// </summary>
        MI_EXCEPTION
    }
}
