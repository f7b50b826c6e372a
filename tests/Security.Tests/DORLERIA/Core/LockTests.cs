using System;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Collections.Locking;
using Xunit;

namespace Security.Tests.DORLERIA.Core
{
    public class LockTests
    {
        private static async Task Until(Func<bool> condition)
        {
            for (var waited = 0; !condition(); waited += 20)
            {
                Assert.True(waited < 15000, "condition not met in time");
                await Task.Delay(20);
            }
        }

        [Fact]
        public async Task ExclusiveLockHeldRefusesASecondOneUntilReleased()
        {
            using (var ws = new DORLERIAWorkspace())
            {
                var path = new[] { "docs", "a.txt" };
                var first = await ws.Lock(path, new LockParameters { Exclusive = true }).GetHandle();
                Assert.True(first.WasAcquired);
                Assert.True(ws.IsLockAcquired(first.Token));

                var second = ws.Lock(path, new LockParameters { Exclusive = true }).GetHandle();
                var entry = (LockEntry)ws.GetLockEntry(path);
                await Until(() => entry.GetAllHandles().Count() == 2);
                Assert.False(second.IsCompleted);
                Assert.Equal(new[] { first.Token }, entry.QueryActive().Select(h => h.Token));

                ws.Unlock(path, first.Token);
                await Until(() => second.IsCompleted);
                Assert.True(second.Result.WasAcquired);
                Assert.False(ws.IsLockAcquired(first.Token));
                Assert.True(ws.IsLockAcquired(second.Result.Token));
            }
        }

        [Fact]
        public async Task LockRequestCancelledWhileWaitingLeavesTheQueue()
        {
            using (var ws = new DORLERIAWorkspace())
            {
                var path = new[] { "docs", "a.txt" };
                var first = await ws.Lock(path, new LockParameters { Exclusive = true }).GetHandle();
                var waiter = ws.Lock(path, new LockParameters { Exclusive = true });
                var second = waiter.GetHandle();
                var entry = (LockEntry)ws.GetLockEntry(path);
                await Until(() => entry.GetAllHandles().Count() == 2);

                waiter.Cancel();
                await Task.WhenAny(second, Task.Delay(2000));
                Assert.True(second.IsCanceled, "waiting request not withdrawn");
                await Until(() => entry.GetAllHandles().Count() == 1);

                ws.Unlock(path, first.Token);
                var third = await ws.Lock(path, new LockParameters { Exclusive = true }).GetHandle();
                Assert.True(third.WasAcquired);
                Assert.Equal(new[] { third.Token }, entry.QueryActive().Select(h => h.Token));
            }
        }
    }
}
