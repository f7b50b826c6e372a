using System;
using System.Collections.Generic;
using System.Threading;
using Common.Diagnostics;
using Common.Exceptions;

namespace Common
{
    /// <summary>
    /// The engine behind every stateful object: events are queued, and processed one at a time in
    /// queue order by the handler registered for their runtime type (or the nearest base type).
    /// </summary>
    /// <remarks>
    /// There is no dedicated thread. The thread that queues an event into an idle machine processes
    /// the queue until it is empty; events queued meanwhile, by handlers or by other threads, are
    /// processed by that same thread after the current one, so handlers never run concurrently.
    /// A handler that throws, or an event without handler, completes a waitable event with the
    /// error, so a waiter is never left hanging.
    /// </remarks>
    public class EventStateMachine<TEvent, TState> : IDisposable
    {
        /// <summary>
        /// Creates the machine in its initial state. No state change is signalled for it.
        /// </summary>
        public EventStateMachine(TState initial)
        {
            _state = initial;
        }

        /// <summary>
        /// A name shown in the machine's log messages.
        /// </summary>
        public string DebugTag { get; set; }

        /// <summary>
        /// The current state.
        /// </summary>
        public TState State
        {
            get { lock (_syncroot) return _state; }
        }

        /// <summary>
        /// True when the calling thread is the one processing this machine's events, i.e. when
        /// called from inside a handler or a hook.
        /// </summary>
        public bool IsProcessing => _processor == Thread.CurrentThread.ManagedThreadId;

        public override string ToString()
            => DebugTag ?? GetType().Name;

        /// <summary>
        /// Registers the handler for events of type <typeparamref name="E"/>. A later registration
        /// for the same type replaces the earlier one, so a derived class may take over an event
        /// its base class handles.
        /// </summary>
        public void AddHandler<E>(Action<E> handler)
        {
            if (null == handler) throw new ArgumentNullException(nameof(handler));

            lock (_syncroot)
            {
                _handlers[typeof(E)] = e => handler((E)(object)e);
                _resolved.Clear();
            }
        }

        /// <summary>
        /// Switches to <paramref name="snew"/> and signals <see cref="OnAfterStateChange"/> unless
        /// <see cref="AreStatesEqual"/> finds it unchanged; the state is switched before the hook
        /// runs.
        /// </summary>
        public void SetState(TState snew)
        {
            TState sold;

            lock (_syncroot)
            {
                sold = _state;
                _state = snew;
            }

            if (!AreStatesEqual(sold, snew))
            {
                OnAfterStateChange(sold, snew);
            }
        }

        /// <summary>
        /// Whether <paramref name="snew"/> is the state the machine already had, so that
        /// <see cref="SetState"/> signals no change; by default only the same instance is.
        /// </summary>
        protected virtual bool AreStatesEqual(TState sold, TState snew)
        {
            return ReferenceEquals(sold, snew);
        }

        /// <summary>
        /// Queues an event. When the machine is idle, the calling thread processes it (and all
        /// events queued meanwhile) before returning; otherwise it is processed after the events
        /// queued before it. An event queued after disposal is not processed: a waitable one is
        /// completed with an <see cref="ObjectDisposedException"/>.
        /// </summary>
        public void QueueEvent(TEvent e)
        {
            if (null == e) throw new ArgumentNullException(nameof(e));

            var accepted = false;

            lock (_syncroot)
            {
                if (!_disposed)
                {
                    accepted = true;
                    _queue.Enqueue(e);

                    // Someone (maybe this thread, from a handler) is processing: it will get there.
                    if (0 != _processor) return;

                    _processor = Thread.CurrentThread.ManagedThreadId;
                }
            }

            if (accepted) ProcessQueue();
            else Reject(e);
        }

        /// <summary>
        /// Drops every queued event (waitable ones are completed with an
        /// <see cref="ObjectDisposedException"/>) and refuses further ones. The event being
        /// processed, if any, finishes normally; a handler may dispose its own machine.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            TEvent[] dropped;

            lock (_syncroot)
            {
                if (_disposed) return;
                _disposed = true;

                dropped = _queue.ToArray();
                _queue.Clear();
                _handlers.Clear();
                _resolved.Clear();
            }

            foreach (var e in dropped)
                Reject(e);
        }

        /// <summary>
        /// Called on the processing thread before the event's handler runs.
        /// </summary>
        protected virtual void OnBeforeEventProcess(TEvent e)
        {
        }

        /// <summary>
        /// Called on the processing thread after the event's handler ran (also when it threw or
        /// when there was none).
        /// </summary>
        protected virtual void OnAfterEventProcess(TEvent e)
        {
        }

        /// <summary>
        /// Called after every <see cref="SetState"/> that changes the state, with the state already
        /// switched.
        /// </summary>
        protected virtual void OnAfterStateChange(TState sold, TState snew)
        {
        }

        /// <summary>
        /// Called for an event of a type no handler was registered for. Logs a warning and completes
        /// a waitable event with an <see cref="UnhandledEventException"/>.
        /// </summary>
        protected virtual void OnUnhandledEvent(TEvent e)
        {
            var message = $"W5020-01: [{this}] event [{e}] has no handler in state [{State}].";
            Log.CreateWarning().WithHeader(message).Submit();
            (e as WaitableEvent)?.Complete(new UnhandledEventException(message));
        }

        /// <summary>
        /// Called when a handler threw. Logs the error and completes a waitable event that is not
        /// completed yet with the exception.
        /// </summary>
        protected virtual void OnEventError(TEvent e, Exception error)
        {
            Log.CreateError()
               .WithHeader($"E5020-02: [{this}] event [{e}] failed in state [{State}] [{error.GetType().Name}]:")
               .WithExceptionData(error)
               .Submit();

            var waitable = e as WaitableEvent;
            if (null != waitable && !waitable.IsCompleted) waitable.Complete(error);
        }

        /// <summary>
        /// Whether warnings of the machine itself (events dropped after disposal) are logged.
        /// </summary>
        protected virtual bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(EventStateMachineWarningsTraceFlag));

        private void Reject(TEvent e)
        {
            if (ShowWarnings)
            {
                Log.CreateWarning().WithHeader($"W5020-03: [{this}] event [{e}] dropped: machine disposed.").Submit();
            }

            (e as WaitableEvent)?.Complete(new ObjectDisposedException(ToString(), $"E5020-04: event [{e}] not processed: machine disposed."));
        }

        private void ProcessQueue()
        {
            try
            {
                for (; ; )
                {
                    TEvent e;

                    lock (_syncroot)
                    {
                        if (0 == _queue.Count)
                        {
                            _processor = 0;
                            return;
                        }
                        e = _queue.Dequeue();
                    }

                    Process(e);
                }
            }
            catch
            {
                // Only a hook can get here (or a thread abort): give the machine free, so another
                // thread can take the remaining events.
                lock (_syncroot) _processor = 0;
                throw;
            }
        }

        private void Process(TEvent e)
        {
            OnBeforeEventProcess(e);

            var handler = FindHandler(e.GetType());
            if (null == handler)
            {
                OnUnhandledEvent(e);
            }
            else
            {
                try
                {
                    handler(e);
                }
                catch (Exception error)
                {
                    OnEventError(e, error);
                }
            }

            OnAfterEventProcess(e);
        }

        /// <summary>
        /// The handler of the runtime type, else of its nearest base type, else of an interface
        /// it implements. Lookups are cached until the next registration.
        /// </summary>
        private Action<TEvent> FindHandler(Type type)
        {
            lock (_syncroot)
            {
                Action<TEvent> handler;

                if (_resolved.TryGetValue(type, out handler)) return handler;

                for (var t = type; null != t && null == handler; t = t.BaseType)
                    _handlers.TryGetValue(t, out handler);

                if (null == handler)
                    foreach (var i in type.GetInterfaces())
                        if (_handlers.TryGetValue(i, out handler)) break;

                _resolved[type] = handler;
                return handler;
            }
        }

        private readonly object _syncroot = new object();
        private readonly Queue<TEvent> _queue = new Queue<TEvent>();
        private readonly Dictionary<Type, Action<TEvent>> _handlers = new Dictionary<Type, Action<TEvent>>();
        private readonly Dictionary<Type, Action<TEvent>> _resolved = new Dictionary<Type, Action<TEvent>>();
        private TState _state;
        private volatile int _processor;
        private volatile bool _disposed;
    }
}
