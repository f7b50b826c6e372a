using System.Threading;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class TimerSchedulerTests
    {
        [Fact]
        public void ATimeoutRunsOnceAndRescheduleReplacesIt()
        {
            using (var timers = new TimerScheduler())
            using (var fired = new SemaphoreSlim(0))
            {
                string ran = null;
                timers.SetTimeout("key", 1, () => { ran = "first"; fired.Release(); });
                timers.SetTimeout("key", 1, () => { ran = "second"; fired.Release(); });

                Assert.True(fired.Wait(30000));
                Assert.Equal("second", ran);
                Assert.False(fired.Wait(200));
            }
        }

        [Fact]
        public void ACancelledTimeoutDoesNotRun()
        {
            using (var timers = new TimerScheduler())
            {
                var ran = false;
                timers.SetTimeout(this, 0.05, () => ran = true);

                Assert.True(timers.CancelTimeout(this));
                Assert.False(timers.CancelTimeout(this));
                Thread.Sleep(200);
                Assert.False(ran);
            }
        }

        [Fact]
        public void ATimeoutThatRanCanNoLongerBeCancelled()
        {
            using (var timers = new TimerScheduler())
            using (var fired = new SemaphoreSlim(0))
            {
                timers.SetTimeout("key", 0.05, () => fired.Release());

                Assert.True(fired.Wait(30000));
                Assert.False(timers.CancelTimeout("key"));
            }
        }
    }
}
