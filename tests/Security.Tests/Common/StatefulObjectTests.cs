using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using Common.Exceptions;
using Common.Logging;
using Common.Stateful;

using Xunit;

namespace Security.Tests.Common
{
    public class StatefulObjectTests
    {
        /// <summary>
        /// A door that opens once: Open takes it from Initial to Opened, Fail throws in its handler,
        /// Knock has no handler at all.
        /// </summary>
        sealed class Door : StatefulObject
        {
            public sealed class Open : WaitableEvent { }
            public sealed class Knock : WaitableEvent { }
            public sealed class Fail : WaitableEvent { }

            sealed class Opened : StateBase { }

            public readonly List<string> Trail = new List<string>();

            public Door()
            {
                AddHandler<Open>(ProcessOpen);
                AddHandler<Fail>(e => throw new InvalidOperationException("boom"));
            }

            void ProcessOpen(Open e)
            {
                if (State is Initial)
                {
                    SetState(new Opened());
                    e.Complete();
                }
                else
                {
                    ReportUnhandledEvent(e);
                    e.Complete(new InvalidOperationException("already open"));
                }
            }

            public string StateName => State.ToString();

            public new E QueueEvent<E>(E e) => base.QueueEvent(e);

            protected override void OnExitState(StateBase sold) => Trail.Add("exit " + sold);
            protected override void OnEnterState(StateBase snew) => Trail.Add("enter " + snew);
        }

        [Fact]
        public void AnEventTakesTheObjectToItsNextState()
        {
            using (var door = new Door())
            {
                var e = door.QueueEvent(new Door.Open());

                Assert.True(e.Wait().IsCompleted);
                Assert.Null(e.Error);
                Assert.Equal("Opened", door.StateName);
                Assert.Equal(new[] { "exit Initial", "enter Opened" }, door.Trail);

                // The handler reports the second one itself, and fails it.
                Assert.IsType<InvalidOperationException>(door.QueueEvent(new Door.Open()).Wait().Error);
                Assert.Equal("Opened", door.StateName);
            }
        }

        [Fact]
        public void AnEventWithoutHandlerIsReportedAndFailsItsWaiter()
        {
            var capture = new CaptureFollower();
            using (var context = new LogContext(true, null))
            using (var door = new Door())
            {
                context.AddFollower(capture);
                var e = door.QueueEvent(new Door.Knock());

                Assert.IsType<UnhandledEventException>(e.Wait().Error);
                Assert.Contains("Knock", e.Error.Message);
                Assert.Equal("Initial", door.StateName);

                // A handler that refuses an event in the wrong state reports it too.
                door.QueueEvent(new Door.Open()).Wait();
                door.QueueEvent(new Door.Open()).Wait();
            }
            var warnings = capture.Read().Where(m => m.Severity == LogSeverity.warning).Select(m => m.Header).ToList();
            Assert.Contains(warnings, h => h.Contains("W5020-01") && h.Contains("Knock]") && h.Contains("[Initial]"));
            Assert.Contains(warnings, h => h.Contains("W4035-06") && h.Contains("Open]") && h.Contains("[Opened]"));
        }

        [Fact]
        public void AHandlerErrorFailsOnlyItsEvent()
        {
            using (var door = new Door())
            {
                var failed = door.QueueEvent(new Door.Fail());
                var opened = door.QueueEvent(new Door.Open());

                Assert.Equal("boom", failed.Wait().Error.Message);
                Assert.Throws<InvalidOperationException>(() => failed.ValidateSuccess());
                Assert.Null(opened.Wait().Error);
                Assert.Equal("Opened", door.StateName);
            }
        }

        [Fact]
        public void AfterDisposalEventsAreRefusedWithAnError()
        {
            var door = new Door();
            door.Dispose();
            door.Dispose();

            var e = door.QueueEvent(new Door.Open());

            Assert.IsType<ObjectDisposedException>(e.Wait().Error);
            Assert.Equal("Initial", door.StateName);
        }
    }
}
