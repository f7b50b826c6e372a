/*
 * Runs the namespace lifecycle on a private event state machine that starts in Initial. The
 * constructor registers handlers for shutdown, close, validate-unload and error events. Shutdown
 * and Close both move an opening or Ready namespace to Closing and queue a ValidateUnloadEvent.
 * When that event is handled in Closing, OnCanUnload decides whether to advance to Final. Every
 * state change is logged when tracing is on and forwarded to OnStateChanged, which calls OnClose
 * on entering Closing and OnFinal on entering Final.
 */
using System;
using System.Collections.Generic;

using Common;

using Newtonsoft.Json.Linq;

namespace DORLERIA.Namespaces.Implementation
{
    public abstract class Namespace01State: Namespace00Abstract
    {
        /// <summary>
        /// Adds logging after each event and each state change, then hands state changes back to
        /// the owning namespace.
        /// </summary>
        private class Machine: EventStateMachine<Object, StateBase>
        {
            private readonly Namespace01State _parent;
            public Machine(Namespace01State parent): base(new Initial())
            {
                this._parent = parent;
            }
            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);
                if (this._parent.ShowEvents)
                {
                    Log.Debug($"[{{0,-30}}] event [{{1,-40}}] ----- [{{2}}]", this._parent, this.State, e);
                }
            }
            protected override void OnAfterStateChange(StateBase sold, StateBase snew)
            {
                base.OnAfterStateChange(sold, snew);
                if (this._parent.ShowEvents || this._parent.ShowState)
                {
                    Log.Highlight($"[{{0,-30}}] state [{{1,-40}}] ====> [{{2}}]", this._parent, sold, snew);
                }
                this._parent.OnStateChanged(sold, snew);
            }
        }
        private readonly Machine _machine;

        protected void AddHandler<T>(Action<T> a)
        {
            this._machine.AddHandler<T>(a);
        }
        /// <summary>
        /// Returns its argument so a caller can queue an event and keep a reference to the same
        /// instance in one expression.
        /// </summary>
        protected T QueueEvent<T>(T e)
        {
            this._machine.QueueEvent(e);
            return e;
        }
        
        protected StateBase State => this._machine.State;
        protected void SetState(StateBase snew)
        {
            this._machine.SetState(snew);
        }

        protected Namespace01State()
        {
            // Must precede the AddHandler calls, which forward to _machine; running them first
            // would throw a NullReferenceException.
            this._machine = new Machine(this);

            // The delegates bind through virtual dispatch, so overrides of ProcessShutdown or
            // ProcessClose in subclasses are the ones registered.
            this.AddHandler<ShutdownEvent>(this.ProcessShutdown);
            this.AddHandler<CloseEvent>(this.ProcessClose);
            this.AddHandler<ValidateUnloadEvent>(this.ProcessValidateUnload);
            this.AddHandler<ErrorEvent>(this.ProcessError);
        }
        protected virtual void OnStateChanged(StateBase sold, StateBase snew)
        {       
            if(snew is Closing)
            {
                this.OnClose();
            }

            if (snew is Final)
            {
                this.OnFinal();
            }
        }

        private void InitiateClosing()
        {
            try
            {
                // A namespace already in Closing or Final is left alone, so repeated close or
                // shutdown events are ignored. A failure here is logged as a warning instead of
                // being propagated.
                if(this.State is OpeningState || this.State is Ready)
                {
                    this.SetState(new Closing());
                    // Queued rather than handled inline, so the unload check runs as its own event
                    // after the switch to Closing.
                    this.QueueEvent(new ValidateUnloadEvent());
                }

            }
            catch(Exception e)
            {
                this.Warning($"W2169-01: namespace [{this}] error during [ProcessClose]:\n{e.ToSummaryString()}");        
            }        
        }
        protected override void ProcessShutdown(ShutdownEvent e)
        {
            this.InitiateClosing();        
        }
        protected override void ProcessClose(CloseEvent e)
        {           
            InitiateClosing();        
        }
        private void ProcessValidateUnload(ValidateUnloadEvent e)
        {
            if(this.State is Closing)
            {
                var reasons = new List<string>();
                // If this returns false, the namespace stays in Closing, and nothing here queues
                // another validation.
                if(OnCanUnload(reasons))
                {
                    this.SetState(new Final());
                }
            }
            else if (!(this.State is Initial || this.State is Loading) && !(this.State is Ready) && !(this.State is Final))
            {
                this.ReportUnhandledEvent(e);
            }
        }

        private void ProcessError(ErrorEvent e)
        {
            this.Warning($"W2562-19: namespace [{this}] error in state [{this.State}]:\n{e.Error.ToSummaryString()}");

        }

        protected void ReportUnhandledEvent(Object e)
        {
            Log.Warning($"[{{0}}] unhandled event [{{1}}] in state [{{2}}].", this, e, this.State);
        }
        /// <summary>
        /// Throws when the current processing status differs from the one expected; for example,
        /// passing true while no event is being processed yields "must not be invoked outside of
        /// event processing."
        /// </summary>
        protected void ValidateEventProcessing(bool inprocessing)
        {
            if (this._machine.IsProcessing != inprocessing)
            {
                throw new InvalidOperationException($"E2135-09: must not be invoked {(inprocessing ? "outside" : "inside")} of event processing.");
            }
        }
    }
}
