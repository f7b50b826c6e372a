using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Common;
using Common.Exceptions;

using Xunit;

namespace Security.Tests.Common
{
    public class EventStateMachineTests
    {
        sealed class Step : WaitableEvent
        {
            public readonly int Number;
            public Step(int number) { Number = number; }
            public override string ToString() => "Step" + Number;
        }

        sealed class Machine : EventStateMachine<object, string>
        {
            public readonly List<string> Trail = new List<string>();

            public Machine() : base("idle") { }

            protected override void OnBeforeEventProcess(object e) => Trail.Add("before " + e);
            protected override void OnAfterEventProcess(object e) => Trail.Add("after " + e);
            protected override void OnAfterStateChange(string sold, string snew) => Trail.Add(sold + ">" + State);
        }

        [Fact]
        public void EventsQueuedByAHandlerRunAfterItInQueueOrder()
        {
            using (var m = new Machine())
            {
                var seen = new List<int>();
                m.AddHandler<Step>(e =>
                {
                    Assert.True(m.IsProcessing);
                    seen.Add(e.Number);
                    if (e.Number == 1) { m.QueueEvent(new Step(2)); m.QueueEvent(new Step(3)); }
                    m.SetState("s" + e.Number);
                    e.Complete();
                });

                m.QueueEvent(new Step(1));

                Assert.False(m.IsProcessing);
                Assert.Equal(new[] { 1, 2, 3 }, seen);
                Assert.Equal("s3", m.State);
                Assert.Equal(new[] { "before Step1", "idle>s1", "after Step1", "before Step2" }, m.Trail.Take(4));
            }
        }

        [Fact]
        public void HandlersRunOneAtATimeAcrossThreads()
        {
            using (var m = new Machine())
            {
                int inside = 0, overlaps = 0, handled = 0;
                m.AddHandler<Step>(e =>
                {
                    if (Interlocked.Increment(ref inside) > 1) Interlocked.Increment(ref overlaps);
                    Thread.SpinWait(1000);
                    handled++;
                    Interlocked.Decrement(ref inside);
                    e.Complete();
                });

                var events = Enumerable.Range(0, 8).AsParallel().WithDegreeOfParallelism(8)
                    .SelectMany(t => Enumerable.Range(0, 50).Select(i => { var e = new Step(i); m.QueueEvent(e); return e; }))
                    .ToList();

                foreach (var e in events) e.Wait();
                Assert.Equal(0, overlaps);
                Assert.Equal(400, handled);
            }
        }

        [Fact]
        public async Task AWaiterIsReleasedWhenTheProcessingThreadReachesItsEvent()
        {
            using (var m = new Machine())
            using (var entered = new ManualResetEventSlim())
            using (var gate = new ManualResetEventSlim())
            {
                m.AddHandler<Step>(e => { if (e.Number == 1) { entered.Set(); gate.Wait(); } e.Complete(); });

                var first = Task.Run(() => m.QueueEvent(new Step(1)));
                Assert.True(entered.Wait(30000));

                var second = new Step(2);
                m.QueueEvent(second);           // returns at once: the other thread processes it
                Assert.False(second.IsCompleted);

                gate.Set();
                Assert.Null(second.Wait().Error);
                await first;
            }
        }

        [Fact]
        public void ANonInteractiveContextRefusesToWait()
        {
            var e = new Step(1);

            using (new WaitableContext(interactive: false))
            {
                Assert.Throws<NonWaitableContextException>(() => e.Wait());
            }

            e.Complete();
            Assert.Same(e, e.Wait());
        }

        [Fact]
        public void DisposalFromAHandlerDropsTheRestOfTheQueue()
        {
            var m = new Machine();
            var later = new Step(2);
            m.AddHandler<Step>(e => { m.QueueEvent(later); m.Dispose(); e.Complete(); });

            var first = new Step(1);
            m.QueueEvent(first);

            Assert.Null(first.Error);
            Assert.IsType<ObjectDisposedException>(later.Error);
        }

        [Fact]
        public void AHandlerForABaseTypeTakesDerivedEventsUnlessOverridden()
        {
            using (var m = new Machine())
            {
                var taken = new List<string>();
                m.AddHandler<WaitableEvent>(e => { taken.Add("base"); e.Complete(); });
                m.AddHandler<Step>(e => { taken.Add("first"); e.Complete(); });
                m.AddHandler<Step>(e => { taken.Add("step"); e.Complete(); });

                m.QueueEvent(new Step(1));
                m.QueueEvent(new Other());

                Assert.Equal(new[] { "step", "base" }, taken);
            }
        }

        sealed class Other : WaitableEvent { }
    }
}
