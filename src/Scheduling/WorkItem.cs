/*
 * Pairs a delegate with the priority used to choose its scheduler queue; DoWork invokes the
 * delegate on the calling thread.
 */
using System;
using static Scheduling.Priority;

namespace Scheduling
{
    public class WorkItem
    {
        public Priority Priority { get; }
        protected Action Action { get; }

        public WorkItem(Action action, Priority priority = Lowest)
        {
            this.Action = action;
            this.Priority = priority;
        }

        public void DoWork() => Action();
    }
}
