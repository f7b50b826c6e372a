using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Interfaces;
using DORLERIA.Notifications;
using Xunit;

namespace Security.Tests.DORLERIA
{
    public class NotificationStoreTests
    {
        class MemoryFileAccessor : IFileAccessor
        {
            public string FileName => "notifications.xml";
            public bool IsOpen { get; private set; }
            public Stream Content { get; } = new MemoryStream();
            public event EventHandler FileModified { add { } remove { } }
            public Task Open(bool exclusive) { IsOpen = true; return Task.CompletedTask; }
            public Task Close() { IsOpen = false; return Task.CompletedTask; }
        }

        class Info : INotificationInfo
        {
            public string Kind { get; set; }
            public string Instance { get; set; }
            public string Content { get; set; }
            public DateTime EventTime { get; set; }
            public string Header { get; set; }
            public string Body { get; set; }
            public string Actions { get; set; }
            public object Parameters { get; set; }
            public NotificationReceiptStatus Status { get; set; }
            public bool ShouldCapture => true;
        }

        class Acquirer : INotificationAcquirer
        {
            public int Calls;
            public Task<INotificationInfo[]> GetInfo(NotificationEventArgs args)
            {
                System.Threading.Interlocked.Increment(ref Calls);
                return Task.FromResult(new INotificationInfo[0]);
            }
        }

        [Fact]
        public async Task ARaisedKindReachesEveryAcquirerWhoseFilterMatchesIt()
        {
            Acquirer any = new Acquirer(), ping = new Acquirer();
            _ = NotificationDispatcher.RegisterAcquirer(any, "storetest:*", false);
            _ = NotificationDispatcher.RegisterAcquirer(ping, "storetest:ping", false);
            try
            {
                await NotificationDispatcher.Raise("storetest:ping");

                Assert.Equal(1, any.Calls);
                Assert.Equal(1, ping.Calls);
            }
            finally
            {
                _ = NotificationDispatcher.UnRegisterAcquirer(any);
                _ = NotificationDispatcher.UnRegisterAcquirer(ping);
            }
        }

        [Fact]
        public async Task RegisteringAndUnregisteringAnAcquirerComplete()
        {
            var acquirer = new Acquirer();

            var register = NotificationDispatcher.RegisterAcquirer(acquirer, "storetest:once", false);
            Assert.Same(register, await Task.WhenAny(register, Task.Delay(30000)));
            var unregister = NotificationDispatcher.UnRegisterAcquirer(acquirer);
            Assert.Same(unregister, await Task.WhenAny(unregister, Task.Delay(30000)));
        }

        [Fact]
        public async Task NewNotificationsStartUnseenAndAreFoundByTheirReceiptStatusOnceSeen()
        {
            var store = new DORLERIANotificationStore(new MemoryFileAccessor());

            await store.Update(new Info { Kind = "chat:msg", Instance = "m1", Header = "hello", Status = NotificationReceiptStatus.Seen });
            var unseen = await store.ReadNotifications(new Dictionary<string, string> { ["Status"] = "unseen" });
            Assert.Equal("m1", unseen.Single().Instance);

            Assert.True(await store.SetReceiptStatus("chat:msg", "m1", NotificationReceiptStatus.Seen));
            var seen = await store.ReadNotifications(new Dictionary<string, string> { ["Status"] = "SEEN" });
            Assert.Equal(NotificationReceiptStatus.Seen, seen.Single().Status);
            Assert.Empty(await store.ReadNotifications(new Dictionary<string, string> { ["Status"] = "unseen" }));
        }

        [Fact]
        public async Task NotificationWithoutInstanceIsStoredAndItsStatusSet()
        {
            var store = new DORLERIANotificationStore(new MemoryFileAccessor());

            await store.Update(new Info { Kind = "wallet:sync", Header = "synced" });

            Assert.True(await store.SetReceiptStatus("wallet:sync", null, NotificationReceiptStatus.Seen));
        }
    }
}
