using System;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using Xunit;

namespace Security.Tests.DORLERIA.Core
{
    public class LockTests
    {
        /// <summary>A workspace that is never called: local locks need none.</summary>
        private class NoWorkspace : RealProxy
        {
            public NoWorkspace() : base(typeof(ICollectionManager)) { }

            public override IMessage Invoke(IMessage msg) => throw new NotSupportedException();
        }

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
            using (var lm = new LockManager((ICollectionManager)new NoWorkspace().GetTransparentProxy()))
            {
                var path = new[] { "docs", "a.txt" };
                var first = await lm.GetEntry(path, true).GetWaiter(new LockParameters { Exclusive = true }).GetHandle();
                Assert.True(first.WasAcquired);
                Assert.True(lm.IsLockAcquired(first.Token));

                var entry = (global::DORLERIA.Collections.Locking.LockEntry)lm.GetEntry(path);
                var second = entry.GetWaiter(new LockParameters { Exclusive = true }).GetHandle();
                await Until(() => entry.GetAllHandles().Count() == 2);
                Assert.False(second.IsCompleted);
                Assert.Equal(new[] { first.Token }, entry.QueryActive().Select(h => h.Token));

                lm.GetEntry(path).Release(first.Token);
                await Until(() => second.IsCompleted);
                Assert.True(second.Result.WasAcquired);
                Assert.False(lm.IsLockAcquired(first.Token));
                Assert.True(lm.IsLockAcquired(second.Result.Token));
            }
        }
    }
}
