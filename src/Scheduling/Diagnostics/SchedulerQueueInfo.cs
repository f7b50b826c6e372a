/*
 * Plain data types: a per-priority queue snapshot returned by scheduler status queries, and an
 * empty type that serves as a trace switch.
 */
namespace Scheduling.Diagnostics
{
    public class SchedulerQueueInfo
    {
        public Priority Priority;
        public int WaitingCount;
        public int MaximumCount;
        public int AverageCount;
        public long TotalCount;
    }

    public class SchedulerOverflowTraceFlags
    {
        // used as trace flag only
    }
}
