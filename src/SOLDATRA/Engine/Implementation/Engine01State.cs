/*
 * Wraps a Common.EventStateMachine that starts in Closed and passes each queued event to the typed
 * handler registered for its type. Every state change is logged when event or state tracing is on
 * and then handed to the virtual OnStateChanged, which subclasses extend by calling this version
 * first. An engine registers itself with EngineManager when constructed and unregisters when it
 * moves into Closed from any other state. An ErrorEvent moves the machine into Failed, and
 * entering Failed logs the error together with the state it replaced.
 */
using System;
using Common;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Interfaces;
using SOLDATRA.Exceptions;

namespace SOLDATRA.Engine.Implementation
{
    internal abstract class Engine01State : Engine00Abstract
    {
        /// <summary>
        /// Per-request events listed in OmitEventTrace are kept out of the before and after event
        /// traces so that open, close and state events stay readable.
        /// </summary>
        private class Machine : Common.EventStateMachine<object, StateBase>
        {
            private readonly Engine01State _parent;

            protected override bool ShowWarnings => true;

            public Machine(Engine01State parent)
                : base(new Closed())
            {
                _parent = parent;
            }

            protected override void OnAfterStateChange(StateBase sold, StateBase snew)
            {
                base.OnAfterStateChange(sold, snew);

                if (_parent.ShowEvents || _parent.ShowState)
                    Common.Log.Pimp("[{0,-30}] state [{1,-30}] ====> [{2}]", _parent, sold, snew);
                _parent.OnStateChanged(sold, snew);
            }

            protected override void OnBeforeEventProcess(object e)
            {
                if (_parent.ShowEvents && !OmitEventTrace(e))
                    Common.Log.Debug("[{0,-30}] +++++ [{1,-30}] +++++ [{2}]", _parent, State, e);
                base.OnBeforeEventProcess(e);
            }

            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);
                // The suffix " (pending)" marks a waitable event that is still not completed after
                // its handler ran, such as an open parked in the transition queue.
                if (_parent.ShowEvents && !OmitEventTrace(e))
                    Common.Log.Debug("[{0,-30}] ----- [{1,-30}] ----- [{2}]{3}.", _parent, State, e,
                        (e as WaitableEvent)?.IsCompleted == false ? " (pending)" : "");
            }

            private bool OmitEventTrace(object e)
            {
                return e is ParseSQLEvent ||
                       e is ExecuteEvent ||
                       e is ExecuteCompleteEvent ||
                       e is CatalogActionEvent ||
                       e is SchemaReceivedEvent ||
                       e is SchemaLoadedEvent;
            }
        }

        private readonly Machine _machine;


        protected void SetState(StateBase snew)
        {
            _machine.SetState(snew);
        }

        /// <summary>
        /// Returns the same event so a caller can queue it and then wait on it in one expression.
        /// </summary>
        protected T QueueEvent<T>(T e)
        {
            _machine.QueueEvent(e);
            return e;
        }

        protected void AddHandler<T>(Action<T> a)
        {
            _machine.AddHandler(a);
        }

        protected override StateBase State => this._machine.State;
        protected override bool IsProcessing => this._machine.IsProcessing;

        protected Engine01State()
            : base()
        {
            // The machine must exist before AddHandler is called, since every registration is
            // forwarded to it.
            this._machine = new Machine(this);

            this.AddHandler<CatalogActionEvent>(this.ProcessCatalogAction);
            this.AddHandler<ErrorEvent>(this.ProcessError);
            // Registration happens here, before the constructors of derived classes have run.
            EngineManager.Instance.RegisterInstance(this);
        }

        protected virtual void OnStateChanged(StateBase sold, StateBase snew)
        {
            // Only a change into Closed from another state unregisters, so a Closed-to-Closed
            // change never unregisters the engine twice.
            if (!(sold is Closed) && (snew is Closed))
                EngineManager.Instance.UnRegisterEngine(this);
            else if (snew is Failed)
                this.OnEnterFailed((Failed)snew);
        }

        protected virtual void OnEnterFailed(Failed failed)
        {
            Exception ex = failed.Error;

            Common.Log.CreateError()
                .WithHeader("E4632-26: SOLDATRA engine error [" + ex?.GetType()?.Name + "] in state [" + (failed.Previous?.ToString()) + "]: " + ex.Message)
                .WithExceptionData(ex)
                .Submit();
        }

        void ProcessError(ErrorEvent e)
        {
            // Only the first error is kept: while already Failed, later ErrorEvents are ignored,
            // so Error and Previous describe the original failure.
            if (!(State is Failed))
                this.SetState(new Failed(State, e.Error));
        }

        /// <summary>
        /// Throws when the machine's processing flag does not match the expectation, for example
        /// when code that must run inside an event handler is called from outside one.
        /// </summary>
        protected override void ValidateEventProcessing(bool isprocessing)
        {
            if (_machine.IsProcessing != isprocessing)
                throw new InvalidOperationException("E2124-17: event processing validation, " +
                    (isprocessing ? "expected to be in an event handler" : "expected not to be in event handler") + ".");
        }
    }
}
