using System.Threading;

using Common;
using Scheduling;

using Xunit;

namespace Security.Tests.Common
{
    public class SchedulerTests
    {
        [Fact]
        public void QueuedWorkRunsOnAWorkerThread()
        {
            using (var done = new ManualResetEventSlim())
            {
                bool? isworker = null;
                Scheduler.QueueWork(() => { isworker = WaitableContext.IsWorker; done.Set(); }, Priority.High);

                Assert.True(done.Wait(30000));
                Assert.True(isworker);
                Assert.False(WaitableContext.IsWorker);
            }
        }

        [Fact]
        public void WorkThatThrowsDoesNotStopTheScheduler()
        {
            using (var done = new ManualResetEventSlim())
            {
                Scheduler.QueueWork(() => throw new System.InvalidOperationException("boom"));
                Scheduler.QueueWork(done.Set);

                Assert.True(done.Wait(30000));
            }
        }
    }
}
