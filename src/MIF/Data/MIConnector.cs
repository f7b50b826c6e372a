/*
 * Plain record describing a connected process: source key, process id and names, memory size and
 * start time. Attributes give display hints for some of the columns.
 */
using System;
using MIF.Data.Attributes;

namespace MIF.Data
{
    public class MIConnector
    {
        [MICellTemplate("segment-name")]
        public string SourceKey;
        public int ProcessID;
        public string ProgramName;
        public string ProcessName;
        [Common.ColumnDescriptor("byte-count", true, "right", false, false, "100px", 0, null, null, null, null, null)]
        public Int64 MemorySize;
        [Common.ColumnDescriptor("date-time", true, null, false, false, "120px", 0, null, null, null, null, null)]
        public DateTime StartTime;
    }
}
