namespace MIF.Logging.Data
{
    using System;

    public class PerformanceMonitorMI
    {
        public String Implementation;
    }

    /// <summary>
    /// One row for each performance event key in the Counters table.
    /// </summary>
    public class PerformanceStatusMI
    {
        public String EventKey;
        public double Throughput;
        public double Duration;
        public long Count;
    }
}
