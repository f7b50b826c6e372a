namespace MIF.Logging.Data
{
    using System;
    using System.Collections.Generic;
    using Common;

    public class LogCollectorMI
    {
        public String Implementation;
        public int NumberOfMessages;
    }

    public class LogMessageMI
    {
        /// <summary>
        /// Positional column settings for the table display; the columns appear in the order they
        /// are declared.
        /// </summary>
        [ColumnDescriptor(null, true, "right", false, false, "50px", 0, null, "ID", null, null, null)]
        public long Sequence;
        [ColumnDescriptor("long-datetime", true, null, false, false, "150px", 0, null, null, null, null, null)]
        public DateTime EventTime;
        [ColumnDescriptor("log-severity", true, null, false, false, "100px", 0, null, null, null, null, null)]
        public string Severity;
        [ColumnDescriptor("log-source", false, null, false, false, "160px", 0, null, null, null, null, null)]
        public string Source;
        /// <summary>
        /// Narrow 18px column headed by a dot; the body lines are shown through the log-body
        /// template.
        /// </summary>
        [ColumnDescriptor("log-body", true, null, false, false, "18px", 0, null, "·", null, null, null)]
        public List<string> Body;
        [ColumnDescriptor("log-header", true, null, false, false, "70%", 0, null, null, null, null, null)]
        public string Header;
    }
}
