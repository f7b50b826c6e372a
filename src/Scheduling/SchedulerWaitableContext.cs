using Common;

namespace Scheduling
{
    /// <summary>
    /// Context dedicated to service worker concurrent evaluation.
    /// </summary>
    class SchedulerWaitableContext : WaitableContext
    {
        /// <summary>
        /// Marks code running inside this context as executing on a scheduler worker.
        /// </summary>
        protected override bool GetIsWorker() => true;

        public SchedulerWaitableContext()
            : base(interactive: true, api: null)
        {
        }
    }
}
