/*
 * Stream base with a private state machine, states Initial, Writing, Reading and Final, and event
 * types for read, write, seek, flush and dispose that carry buffers, positions and results.
 * Disposal goes through the machine: Dispose queues a DisposeEvent once, its handler moves to
 * Final, and entering Final disposes the underlying Stream and then the machine.
 * CompleteWaitableEvent finishes I/O events; asynchronous user requests are completed on the
 * DeferredCompletionWorker thread, so their callbacks do not run inside event processing.
 */
using System;
using System.IO;

namespace Common.Stateful
{
    public abstract class StatefulStream : Stream
    {

        [Serializable]
        protected abstract class StateBase
        {
            public override string ToString() => GetType().Name;
        }

        [Serializable]
        protected sealed class Initial : StateBase { }

        [Serializable]
        protected sealed class Writing : StateBase { }

        [Serializable]
        protected sealed class Reading : StateBase { }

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

        /// <summary>
        /// Tracks a request's progress through its buffer: Offset and Count move as bytes are
        /// consumed while InitialCount keeps the requested size, so bytes done is InitialCount -
        /// Count.
        /// </summary>
        [Serializable]
        protected abstract class IoEventBase : WaitableEventBase
        {
            public byte[] Buffer { get; }
            public int    Offset { get; private set; }
            public int    Count  { get; private set; }

            public int    InitialCount { get; }

            public bool      IsUserRequest { get; protected set; }
            public bool      IsAsynchronous { get; set; }

            protected AsyncCallback Callback { get; }

            public IoEventBase(byte[] buffer, int offset, int count, bool user)
            {
                InitialCount = count;
                IsUserRequest = user;
                Buffer  = buffer;
                Offset  = offset;
                Count   = count;
            }

            /// <summary>
            /// The asynchronous form: IsAsynchronous is set, IsUserRequest stays false unless a
            /// subclass sets it, and state becomes AsyncState for the IAsyncResult.
            /// </summary>
            public IoEventBase(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                Callback = callback;
                AsyncState = state;
                IsAsynchronous = true;
                InitialCount = count;
                Buffer = buffer;
                Offset = offset;
                Count = count;
            }

            public void Consume(int bytes)
            {
                // Clamped to what is left: with Count 10, Consume(15) moves Offset by 10 and
                // leaves Count 0.
                bytes = Math.Min(bytes, Count);
                Count -= bytes;
                Offset += bytes;
            }

            public override void Complete(Exception error = null)
            {
                base.Complete(error);
                // The callback receives this event as its IAsyncResult, after the base completion
                // has run.
                Callback?.Invoke(this);
            }
        }

        [Serializable]
        protected class ReadEvent : IoEventBase
        {
            public ReadEvent(byte[] buffer, int offset, int count, bool user = true)
                : base(buffer, offset, count, user)
            {
            }

            public int  Result;
            public bool IsAtEndOfStream;
        }

        [Serializable]
        protected class WriteEvent : IoEventBase
        {
            public WriteEvent(byte[] buffer, int offset, int count, bool user = true)
                : base(buffer, offset, count, user)
            { }
        }

        [Serializable]
        protected class SeekEvent : WaitableEventBase
        {
            public readonly SeekOrigin      Origin;
            public readonly long   Position;

            public SeekEvent(SeekOrigin origin, long position)
            {
                Origin = origin;
                Position = position;
            }

            public long     Result;
        }

        [Serializable]
        protected class FlushEvent : WaitableEventBase
        {
            public FlushEvent() { }
        }

        [Serializable]
        protected class DisposeEvent : WaitableEventBase
        {
            public DisposeEvent() { }
        }

        protected StateBase State => _machine.State;

        protected void SetState(StateBase snew)
        {
            _machine.SetState(snew);
        }

        protected T QueueEvent<T>(T e)
        {
            _machine.QueueEvent(e);
            return e;
        }

        protected void AddHandler<E>(Action<E> a) => _machine.AddHandler(a);

        protected bool IsProcessing => _machine.IsProcessing;

        protected bool WasDisposed { get; private set; }

        public StatefulStream()
        {
            _machine = new Machine(this) { DebugTag = this.GetType().Name };
            // Registered for every subclass, so a DisposeEvent is handled whatever other handlers
            // are added.
            AddHandler<DisposeEvent>(ProcessDispose);
        }

        virtual protected bool ShowState => false;
        virtual protected bool ShowEvents => false;

        virtual protected void OnStateChanged(StateBase sold, StateBase snew)
        {
            OnExitState(sold);
            OnEnterState(snew);
        }

        virtual protected void OnEnterState(StateBase snew)
        {
            // Entering Final starts teardown through OnEnterFinal; an override of OnEnterState
            // must call the base to keep that.
            if ((snew as Final) != null)
                OnEnterFinal();
        }

        virtual protected void OnExitState(StateBase sold)
        {
        }

        virtual protected void OnEnterFinal()
        {
            // base.Dispose(true) calls Stream's Dispose(bool), not this class's override, so it
            // does not queue another DisposeEvent.
            base.Dispose(true);
            _machine.Dispose();
        }

        void ProcessDispose(DisposeEvent e)
        {
            // A second DisposeEvent, or one that arrives after Final was already reached, does not
            // re-enter Final.
            if (!(State is Final))
                SetState(new Final());
        }

        /// <summary>
        /// The disposing flag is ignored: WasDisposed makes only the first call queue a
        /// DisposeEvent, and the real release happens later, when the machine enters Final.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!WasDisposed)
            {
                WasDisposed = true;

                if (!(State is Final))
                    QueueEvent(new DisposeEvent());
            }
        }

        protected void CompleteWaitableEvent(IoEventBase e, Exception error)
        {
            // Deferral needs both flags; every other event completes on the calling thread.
            if (e.IsUserRequest && e.IsAsynchronous)
            {
                DeferredCompletionWorker.Instance.QueueWork(() => e.Complete(error));
            }
            else
            {
                e.Complete(error);
            }
        }

        protected void ReportUnhandledEvent(object e)
        {
            Log.CreateWarning().WithHeader("[{0,-30}] W4051-23: event [{1}] not handled in state [{2}].", this, e, State).Submit();
        }

        virtual protected bool ShouldShowEvent(object e) => true;

        class Machine : EventStateMachine<object, StateBase>
        {
            StatefulStream _parent;

            public Machine(StatefulStream parent)
                : base(new Initial())
            {
                _parent = parent;
            }

            protected override void OnBeforeEventProcess(object e)
            {
                base.OnBeforeEventProcess(e);
            }

            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);
                if (_parent.ShowEvents)
                    Log.Debug("[{0,-30}] state [{1,-30}] ----- [{2}]", _parent, State, e);
            }

            protected override void OnAfterStateChange(StateBase sold, StateBase snew)
            {
                base.OnAfterStateChange(sold, snew);

                // Transitions are logged before the parent's OnStateChanged runs its exit and
                // enter hooks.
                if (_parent.ShowState || _parent.ShowEvents)
                    Log.Pimp("[{0,-30}] state [{1,-30}] ====> [{2}]", _parent, sold, snew);

                _parent.OnStateChanged(sold, snew);
            }
        }

        Machine _machine;
    }
}
