/*
 * Ties a WaitableEvent to a Task: Complete runs the base completion and then finishes the
 * TaskCompletionSource with Result, or faults it with the error, and Wait blocks on that task. The
 * Try setters mean a second Complete leaves the task as first set.
 */
using System;
using System.Threading.Tasks;

namespace Common.Stateful
{
    [Serializable]
    public abstract class WaitableEventTask<R> : WaitableEvent
    {
        protected TaskCompletionSource<R> CompletionSource { get; }

        public R Result { get; set; }

        public Task<R> Task => CompletionSource.Task;

        public WaitableEventTask()
                    => CompletionSource = new TaskCompletionSource<R>(); 

        public override WaitableEvent Wait()
        {
            Task.Wait();
            return this;
        }

        public override void Complete(Exception error = null)
        {
            base.Complete(error);
            bool updated;

            // Result must be set before Complete, since its value at this point is what the task
            // delivers.
            if (error == null)
                updated = CompletionSource.TrySetResult(Result);

            else
                updated = CompletionSource.TrySetException(error);
        }
    }

    [Serializable]
    public abstract class WaitableEventTask<P, R> : WaitableEventTask<R>
    {
        abstract public P Parameters { get; }
    }

    [Serializable]
    public abstract class WaitableEventTask2<P, R> : WaitableEventTask<R>
    {
        public P Parameters { get; }

        public WaitableEventTask2(P parameters)
                     => Parameters = parameters;
    }
}
