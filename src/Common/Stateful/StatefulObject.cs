/*
 * Base for objects driven by an event state machine. A private Machine, an EventStateMachine that
 * starts in Initial, holds the state, and SetState, QueueEvent, AddHandler and IsProcessing
 * forward to it. After each state change Machine logs if ShowState or ShowEvents is on, then calls
 * OnStateChanged, which runs OnExitState for the old state before OnEnterState for the new one.
 * All logging here goes through SubmitLog, so a subclass can redirect or drop it in one place.
 */
using System;

namespace Common.Stateful
{
    public abstract class StatefulObject : IDisposable
    {
        protected StateBase State => _machine.State;

        protected void SetState(StateBase snew)
        {
            _machine.SetState(snew);
        }

        /// <summary>
        /// Returns the same event so a caller can queue it and then wait on it or read it in one
        /// expression.
        /// </summary>
        protected T QueueEvent<T>(T e)
        {
            _machine.QueueEvent(e);
            return e;
        }

        protected void AddHandler<E>(Action<E> a) => _machine.AddHandler(a);

        [Serializable]
        protected abstract class StateBase
        {
            public override string ToString() => GetType().Name;
        }

        [Serializable]
        protected sealed class Initial : StateBase { }

        [Serializable]
        protected sealed class Final : StateBase { }

        [Serializable]
        protected abstract class EventBase
        {
            public override string ToString() => GetType().Name;
        }

        [Serializable]
        protected abstract class WaitableEventBase : WaitableEventAsyncResult
        {
            public override string ToString() => GetType().Name;
        }

        [Serializable]
        protected abstract class WaitableEventTaskBase<R> : WaitableEventTask<R>
        {
            public override string ToString() => GetType().Name;
        }

        [Serializable]
        protected abstract class WaitableEventTaskBase<P, R> : WaitableEventTask2<P, R>
        {
            protected WaitableEventTaskBase(P parameters) : base(parameters)
            {
            }

            public override string ToString() => GetType().Name;
        }

        [Serializable]
        protected abstract class WaitableTaskEvent: WaitableEventTaskBase<int>
        {
        }


        /// <summary>
        /// An override replaces both calls, so it must call OnExitState and OnEnterState itself or
        /// they no longer run.
        /// </summary>
        virtual protected void OnStateChanged(StateBase sold, StateBase snew)
        {
            OnExitState(sold);
            OnEnterState(snew);
        }

        virtual protected void OnEnterState(StateBase snew)
        {
        }

        virtual protected void OnExitState(StateBase sold)
        {
        }


        protected bool IsProcessing => _machine.IsProcessing;

        public StatefulObject()
        {
            // DebugTag uses the runtime type name, so it names the concrete subclass.
            _machine = new Machine(this) { DebugTag = GetType().Name };
        }

        public override string ToString()
                            => GetType().Name;

        virtual protected bool ShowEvents => false;
        virtual protected bool ShowState => false;

        /// <summary>
        /// Same as Trace but at warning severity; shown decides whether anything is logged.
        /// </summary>
        protected void Warning(bool shown, string message, params object[] data)
                       => Trace(shown, LogSeverity.warning, message, data);

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition) SubmitLog(Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data));
        }

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition) SubmitLog(Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data));
        }

        protected void ReportUnhandledEvent(object e)
        {
            SubmitLog(Log.CreateWarning().WithHeader("[{0,-30}] W4035-06: event [{1}] not handled in state [{2}].", this, e, State));
        }

        virtual protected bool ShouldShowEvent(object e) => true;

        virtual protected void SubmitLog(ILogMessageTemplate log)
            => log.Submit();

        /// <summary>
        /// Guards for methods that must run only inside, or only outside, the machine's event
        /// processing; each throws InvalidOperationException otherwise.
        /// </summary>
        protected void EnsureIsProcessing()
        {
            if (!IsProcessing)
                throw new InvalidOperationException("E5019-10: must be event-processing.");
        }

        protected void EnsureNotProcessing()
        {
            if (IsProcessing)
                throw new InvalidOperationException("E5019-90: must NOT be event-processing.");
        }

        bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases the machine, and _disposed makes repeat calls do
        /// nothing; with disposing false nothing happens here.
        /// </summary>
        virtual protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    _disposed = true;

                    _machine.Dispose();
                }
            }
        }

        class Machine : EventStateMachine<object, StateBase>
        {
            public Machine(StatefulObject parent)
                : base(new Initial())
            {
                _parent = parent;
            }

            /// <summary>
            /// A null parent gives just ":Machine".
            /// </summary>
            public override string ToString()
                    => (_parent?.ToString()) + ":Machine";

            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);
                // Logged after the event is processed, so State shows the state the event left
                // behind.
                if (_parent.ShowEvents && _parent.ShouldShowEvent(e))
                {
                    _parent.SubmitLog(Log.CreateDebug()
                        .WithHeader("[{0,-30}] state [{1,-30}] ----- [{2}]", _parent, State, e));
                }
            }

            protected override void OnAfterStateChange(StateBase sold, StateBase snew)
            {
                base.OnAfterStateChange(sold, snew);
                if (_parent.ShowState || _parent.ShowEvents)
                    _parent.SubmitLog(Log.CreateDebug()
                        .WithHeader("[{0,-30}] state [{1,-30}] ====> [{2}]", _parent, sold, snew));

                // Logging comes before the parent's hooks, so the transition is recorded even if a
                // hook throws.
                _parent.OnStateChanged(sold, snew);
            }

            StatefulObject _parent;

        }

        Machine _machine;
    }
}
