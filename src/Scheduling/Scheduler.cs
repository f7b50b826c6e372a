using System;
using Scheduling.Diagnostics;

namespace Scheduling
{
    public abstract class Scheduler
    {
        /// <summary>
        /// Accessor for the single instance of the scheduler.
        /// </summary>
        public static Scheduler Instance => _instance.Value;

        public abstract void Schedule(WorkItem item);

        /// <summary>
        /// Running instance of the scheduler...
        /// ...lazily created when first use.
        /// </summary>
        static Lazy<Scheduler> _instance = new Lazy<Scheduler>(
            () => new PriorityScheduler()
        );

        /// <summary>
        /// Gets the status for each individual service queues.
        /// </summary>
        public abstract SchedulerQueueInfo[] GetStatus();

        /// <summary>
        /// Global switch that turns on verbose and overflow tracing for all schedulers.
        /// </summary>
        public static bool ShowVerbose;

        /// <summary>
        /// Utility method that creates a work item to evaluate
        /// invocation of a delegate and provides it to the global
        /// scheduler..
        /// </summary>
        public static void QueueWork(Action action, Priority prio = Priority.Lowest)
            => Instance.Schedule(
                new WorkItem(action, prio));
    }
}
