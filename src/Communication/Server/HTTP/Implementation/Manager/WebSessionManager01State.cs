/*
 * Puts an event-state machine under the manager: events are queued to a private Machine, which
 * holds the current state and whose handlers are registered by event type through AddHandler. The
 * constructor registers the four core handlers, so deeper layers register only their own extra
 * events, such as the cache purge. After each processed event and each state change the machine
 * logs when the matching trace flags are on, and it passes every state change to OnStateChanged.
 */
using System;
using Common;

namespace Communication.Server.HTTP.Implementation.Manager
{
    public abstract class WebSessionManager01State : WebSessionManager00Abstract
    {
        private readonly Machine _machine;

        protected WebSessionManager01State()
        {
            _machine = new Machine(
                this);

            AddHandler<LookupEvent>(
                ProcessLookup);

            AddHandler<SessionAddEvent>(
                ProcessSessionAdd);

            AddHandler<SessionExpiredEvent>(
                ProcessSessionExpired);

            AddHandler<SessionRemoveEvent>(
                ProcessSessionRemove);
        }

        protected virtual void OnStateChanged(
            StateBase sold,
            StateBase snew)
        {
        }

        /// <summary>
        /// Returns the same event, so a caller can queue it and keep it in one expression, for
        /// example to read Result afterwards.
        /// </summary>
        protected T QueueEvent<T>(T e)
        {
            _machine.QueueEvent(
                e);

            return e;
        }

        protected void AddHandler<T>(
            Action<T> a)
        {
            _machine.AddHandler(
                a);
        }

        protected StateBase State
        {
            get
            {
                return
                    _machine.State;
            }
        }

        protected void SetState(StateBase snew)
        {
            _machine.SetState(snew);
        }

        /// <summary>
        /// Throws when the machine's processing flag differs from inside; for example,
        /// ValidateEventProcessing(true) called outside a handler throws with "must be in
        /// event-processing".
        /// </summary>
        protected void ValidateEventProcessing(bool inside)
        {
            if (_machine.IsProcessing != inside)
            {
                throw new InvalidOperationException(
                    "[" + this + "] must" + (inside ? "" : " not") + " be in event-processing.");
            }
        }


        private class Machine :
            EventStateMachine<object, StateBase>
        {

            private readonly WebSessionManager01State _parent;

            /// <summary>
            /// Passes a new Initial to the base as the starting state.
            /// </summary>
            public Machine(WebSessionManager01State parent)
                : base(new Initial())
            {
                _parent = parent;
            }

            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);

                if (_parent.ShowEvents)
                    Log.Debug(
                        "[{0,-30}] state [{1,-40}] ----- [{2}]",
                        _parent,
                        State,
                        e);
            }

            /// <summary>
            /// Logs when either event or state tracing is on, then forwards the old and new states
            /// to the parent's OnStateChanged hook.
            /// </summary>
            protected override void OnAfterStateChange(
                StateBase sold,
                StateBase snew)
            {
                base.OnAfterStateChange(
                    sold,
                    snew);

                if (_parent.ShowEvents ||
                    _parent.ShowState)
                    Log.Debug(
                        "[{0,-30}] state [{1,-40}] ====> [{2}]",
                        _parent,
                        sold,
                        snew);

                _parent.OnStateChanged(
                    sold,
                    snew);
            }
        }
    }
}
