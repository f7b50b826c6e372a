using System;
using System.Linq;
using System.Collections.Generic;
using Common;
using DORLERIA.Namespaces;
using DORLERIA.Changes;
using DORLERIA.Extensions;

namespace DORLERIA.Synchronizers
{
    /// <summary>
    /// Lifecycle layer: every state change goes through the event machine, so handlers run one
    /// event at a time and see a consistent State. Initial -&gt; Loading on start, Loading -&gt;
    /// Running on the first completed pull, Running -&gt; Stopping on stop, Stopping -&gt; Final on
    /// dispose.
    /// </summary>
    public abstract class Synchronizer01State : Synchronizer00Abstract, IDisposable
    {
        #region MACHINE

        /// <summary>
        /// State machine class.
        /// </summary>
        private class Machine
            :
            EventStateMachine<
                object,
                SynchronizerState
                >
        {
            #region FIELDS

            /// <summary>
            /// Receiver of state machine events.
            /// </summary>
            private readonly Synchronizer01State
                _parent;

            #endregion
            #region CREATION

            /// <summary>
            /// Create the class.
            /// </summary>
            /// <param name="parent"></param>
            public Machine(
                Synchronizer01State parent
                ) : base(
                    new DORLERIA.Synchronizers.Synchronizer00Abstract.Initial()
                    )
            {
                _parent = parent;
            }

            #endregion
            #region CALLBACKS

            /// <summary>
            /// Runs after the machine has switched state, so State already equals snew when the
            /// parent's OnStateChanged sees it.
            /// </summary>
            protected override void OnAfterStateChange(
                SynchronizerState sold,
                SynchronizerState snew
                )
            {
                base.OnAfterStateChange(sold, snew);

                // show the state traffic if requested through debug
                if (
                    _parent.ShowEvents ||
                    _parent.ShowState
                    )
                {
                    Log.Debug(
                        "[{0,-30}] state [{1,-40}] ====> [{2}]",
                        _parent,
                        sold,
                        snew
                        );
                }// if

                // delegate to parent
                _parent.OnStateChanged(
                    sold,
                    snew
                    );
            }// OnAfterStateChange

            protected override void OnAfterEventProcess(
                object e
                )
            {
                base.OnAfterEventProcess(e);

                // show the event traffic if requested through debug
                if (
                    _parent.ShowEvents
                    )
                {
                    // Shows the lifecycle state and the pull sub-state together, since a Running
                    // synchronizer can still be Working or Again on a pull.
                    Log.Debug(
                        "[{0,-30}] state [{1,-40}] ----- [{2}]",
                        _parent,
                        this.State?.ToString()  + ":" + _parent.SPull,
                        e
                        );
                }// if
            }// OnAfterEventProcess

            #endregion
        }// Machine

        #endregion
        #region FIELDS

        /// <summary>
        /// Register a handler for an event type.
        /// </summary>
        /// <typeparam name="E"></typeparam>
        /// <param name="a"></param>
        protected void AddHandler<E>(
            System.Action<E> a
            )
        {
            this._machine.AddHandler<E>(a);
        }// AddHandler

        /// <summary>
        /// Queue up an event for future processing.
        /// </summary>
        /// <param name="e"></param>
        protected T QueueEvent<T>(
            T e
            )
        {
            // Returns the same event so callers can queue and keep a reference in one expression.
            this._machine.QueueEvent(e);
            return e;
        }// QueueEvent

        /// <summary>
        /// Current state access.
        /// </summary>

        protected SynchronizerState State
        {
            get
            {
                return this._machine.State;
            }// get
        }// State

        /// <summary>
        /// Machine that tracks events in code.
        /// </summary>
        private readonly Machine _machine;

        /// <summary>
        /// Set the state of the machine.
        /// </summary>
        /// <param name="newstate"></param>
        private void SetState(
            SynchronizerState newstate
            )
        {
            this._machine.SetState(newstate);
        }// SetState

        #endregion
        #region PROPERTIES

        /// <summary>
        /// Identify if synchronizer is loaded.
        /// </summary>
        public override bool IsLoaded
        {
            get
            {
                // Loaded means Running only; Loading, Stopping and Final all report false, so
                // callers see true only after the first pull has completed.
                return
                    this.State is Synchronizer00Abstract.Running;
            }// get
        }// IsLoaded

        /// <summary>
        /// Identify name of synchronizer.
        /// </summary>
        public override string Name
        {
            get
            {
                // The hash code tells apart several instances of the same type in logs; it is not
                // a unique or stable identifier.
                return this.GetType().Name + "#" + this.GetHashCode();
            }// get
        }// Name

        /// <summary>
        /// Access to change filter.
        /// </summary>
        public ChangeFiltration Filter { get; set; }

        /// <summary>
        /// Guards _csids when PushFilter is called from threads other than the event loop.
        /// </summary>
        object _lockobj = new Object();
        HashSet<string> _csids = new HashSet<string>();

        #endregion
        #region CREATION

        /// <summary>
        /// Create the class.
        /// </summary>
        public Synchronizer01State()
        {
            // The machine must exist before any AddHandler call below, because they all register
            // on it.
            this._machine = new Machine(this);

            // Handlers bound here cover the lifecycle; derived constructors add pull and push
            // handlers on the same machine.
            this.AddHandler<StartEvent>(ProcessStart);
            this.AddHandler<ErrorEvent>(ProcessError);
            this.AddHandler<PullInitiateEvent>(ProcessPullInitiate);
            this.AddHandler<PullCompletedEvent>(ProcessPullCompleted);
            this.AddHandler<StopEvent>(ProcessStop);
            this.AddHandler<DisposeEvent>(ProcessDispose);

        } // Synchronizer

        /// <summary>
        /// Start the synchronization process.
        /// </summary>
        public override void Start()
        {
            // Start and Stop only queue events, so they return before the transition happens and
            // may be called from any thread.
            this.QueueEvent(new StartEvent());

        }// Start

        /// <summary>
        /// Stop the synchronization process.
        /// </summary>
        public override void Stop()
        {
            this.QueueEvent(new StopEvent());

        }// Stop

        #endregion
        #region EVENT HANDLERS

        /// <summary>
        /// Process state change callback before state setting.
        /// </summary>
        /// <param name="sold"></param>
        /// <param name="snew"></param>
        protected virtual void OnStateChanged(
            SynchronizerState sold,
            SynchronizerState snew
            )
        {
            // Only one hook fires per change, and Stopping has none here because ProcessStop calls
            // OnEnterStopping itself after setting the state.
            if (snew is Loading)
            {
                this.OnEnterLoading();
                return;
            }// if

            if (snew is Running)
            {
                this.OnLoaded();
                return;
            }// if

            if (snew is Final)
            {
                this.OnEnterFinal();
                return;
            }// if

        }// OnStateChanged

        /// <summary>
        /// Process start event.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessStart(
            StartEvent e
            )
        {
            // A second Start, or one after stopping, is logged as unhandled rather than restarting
            // the lifecycle.
            if (this.State is Initial)
            {
                this.SetState(new Loading());
                return;
            }// if

            this.ReportUnhandledEvent(e);

        }// ProcessStart

        /// <summary>
        /// Process pull completed.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessPullCompleted(
            PullCompletedEvent e
            )
        {
            // The pull sub-state is advanced first, in every lifecycle state, so a pending Again
            // re-pull is started even if the lifecycle state is unchanged.
            this.OnPullCompleted();

            // The first completed pull ends loading; later pulls while Running, or late ones after
            // Final, are expected and ignored.
            if (this.State is Loading)
            {
                this.SetState(new Running());
                return;
            }// if

            if (this.State is Running)
            {
                return;
            }// if

            if (this.State is Final)
            {
                return;
            }// if

            this.ReportUnhandledEvent(e);

        }// ProcessPullCompleted

        /// <summary>
        /// Process error event.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessError(
            ErrorEvent e
            )
        {
            // Errors are logged only; the lifecycle state does not change, so the synchronizer
            // keeps running after a failed pull or push.
            Log.CreateError().
                WithHeader(
                    "E2446-21: DORLERIA synchronizer [{0}] error [{1}] in state [{2}]:",
                    this,
                    e.Error?.GetType()?.Name,
                    this.State
                    ).
                WithExceptionData(
                    e.Error
                    ).Submit();

        }// ProcessError

        /// <summary>
        /// Process Stop event.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessStop(
            StopEvent e
            )
        {
            // Stop is honoured only while Running; a stop during Loading is reported and dropped.
            if (this.State is Running)
            {
                this.SetState(new Stopping());
                this.OnEnterStopping();
                return;
            } // if

            this.ReportUnhandledEvent(e);

        }// ProcessStop

        /// <summary>
        /// Process dispose event.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessDispose(
            DisposeEvent e
            )
        {
            // Disposing while Running goes through Stop first; the Stopping path flushes the
            // aggregate and then queues another DisposeEvent, which reaches the Final branch
            // below.
            if (State is Running)
            {
                this.QueueEvent(new StopEvent());
                return;
            }// if

            if (State is Stopping)
            {
                this.SetState(new Final());
                return;
            }// if

            this.ReportUnhandledEvent(e);

        }// ProcessDispose

        /// <summary>
        /// Enter the final state.
        /// </summary>
        protected override void OnEnterFinal()
        {
            base.OnEnterFinal();

            // Detaching from the store notifications here keeps a finished synchronizer from
            // queueing further pulls.
            this.UnRegisterNamespaceEvents();

            Collection.Host.QueueEvent(
                new SynchronizerTerminatedEvent(
                    this
                    )
                );

        }// OnEnterFinal

        /// <summary>
        /// Initial load complete.
        /// </summary>
        protected virtual void OnLoaded()
        {
            this.Trace(
                "loaded {0} initial changes from [{1}]{2}.",
                this.PullCounter,
                this.Store,
                this.Path.Length == 0 ? String.Empty : " to " + this.Path.ToPath().Quote(QuoteFormat.SingleQuoteEscapeDuplicate)
                );

            this.TriggerLoaded();

        }// OnLoaded

        /// <summary>
        /// Filter for push.
        /// </summary>
        /// <param name="cset"></param>
        /// <returns></returns>
        protected virtual ChangeSet PushFilter(
            ChangeSet cset
            )
        {
            // Change sets that came from this store are dropped so they are not sent back to it.
            if (cset.Source == this.Store)
            {
                return null;
            }

            if (cset.ID == null)
            {
                this.Warning(
                    "W2106-08: assigning a random changeset identifier."
                    );
                // An ID is needed for the duplicate check below, so a change set without one gets
                // a random ID instead of being rejected.
                cset = cset.WithRandomID();
            }// if

            lock (_lockobj)
            {
                if (
                    this._csids.Contains(
                        cset.ID
                        )
                    )
                {
                    return null;
                }// if
                this._csids.Add(
                    cset.ID
                    );
            }// lock

            // With an empty path the change set is passed through whole; otherwise it is narrowed
            // to this synchronizer's subtree.
            if (this.Path.Length != 0)
            {
                cset = cset.FilterPath(
                    this.Path
                    );
            }// if

            return cset;

        }// PushFilter

        #endregion
        #region HELPERS

        /// <summary>
        /// Report unhandled events.
        /// </summary>
        /// <param name="e"></param>
        protected void ReportUnhandledEvent(
            object e
            )
        {
            Log.Warning(
                "[{0,-30}] state [{1}] event [{2}] unhandled.",
                this,
                this.State,
                e
                );

        }// ReportUnhandledEvent

        /// <summary>
        /// Validate we're in event proessing context and throw if not.
        /// </summary>
        protected void ValidateInEventProcessing()
        {
            // Guards methods that touch event-loop-only fields such as the aggregate.
            if (!this._machine.IsProcessing)
            {
                throw new InvalidOperationException(
                    "E2135-11: Method must not be invoked outside of event processing."
                    );
            }// if

        }// ValidateInEventProcessing

        /// <summary>
        /// Validate we're not in event proessing context and throw if not.
        /// </summary>
        protected void ValidateNotInEventProcessing()
        {
            // Guards blocking work such as store fetches and local writes, which would stall every
            // other event if run inside the loop.
            if (this._machine.IsProcessing)
            {
                throw new InvalidOperationException(
                    "E2135-12: method must be invoked outside of event processing."
                    );
            }// if

        }// ValidateNotInEventProcessing

        /// <summary>
        /// Handle error in task.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="p"></param>
        private void HandleTaskError(
            System.Threading.Tasks.Task t,
            Func<Exception, SynchronizerEvent> p
            )
        {
            // Only a faulted task queues an event; a successful or cancelled one queues nothing.
            if (t.Exception != null)
            {
                this.QueueEvent(
                    p(t.Exception)
                    );
            }// if

        }// HandleTaskError

        #endregion
        #region NAMESPACE

        /// <summary>
        /// Connect namespace observer.
        /// </summary>
        protected void RegisterNamespaceEvents()
        {
            // A source without events is only warned about; registration still continues with the
            // store below.
            if (!(this.IO is INamespaceEvents))
            {
                Log.Warning(
                    "[{0}] event source [{1}] does not support events.",
                    this,
                    this.IO
                    );
            }// if

            // Without a store, no notifications arrive and only explicit pull events trigger
            // fetching.
            if (this.Store != null)
            {
                // check updates to store
                this.Store.Notify += this.S_Notify;
            }
            else
            {
                this.Warning(
                    "W2351-03: store notification handler was not bound."
                    );
            }// else

        }// RegisterNamespaceEvents

        /// <summary>
        /// Disconnect namespace observer.
        /// </summary>
        private void UnRegisterNamespaceEvents()
        {
            if (this.Store != null)
            {
                this.Store.Notify -= this.S_Notify;
            }// if

        }// UnRegisterNamespaceEvents

        /// <summary>
        /// Receive a notification from the store to update.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void S_Notify(object sender, EventArgs e)
        {
            // Notifications can arrive on any thread, so they only queue an event; the pull
            // sub-state collapses bursts into at most one extra pull.
            this.QueueEvent(new PullInitiateEvent());

        }// S_Notification

        /// <summary>
        /// Receive a completion notice for a native IO push,
        /// this occur during a changeset add operation on we
        /// store back in the source store.
        /// </summary>
        /// <param name="e"></param>
        void N_Completed(object sender, NamespaceEventArgs e)
        {
            // invoke general changeset processing
            this.Push(e.ChangeSet);

        }// N_Completed

        /// <summary>
        /// Dispose object.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(
            bool disposing
            )
        {
            // The dispose event is processed asynchronously, so the shutdown sequence may still be
            // running when this method returns.
            this.QueueEvent(new DisposeEvent());

            this.Dispose();

        }// Dispose

        /// <summary>
        /// Return services...
        /// </summary>
        /// <param name="stype"></param>
        /// <returns></returns>
        public override object GetService(
            Type stype
            )
        {
            if (stype.IsAssignableFrom(this.GetType()))
            {
                return this;
            }// if

            // Assumes Store is set; a null Store throws here for any type this instance does not
            // match.
            if (stype.IsAssignableFrom(this.Store.GetType()))
            {
                return this.Store;
            }// if

            return null;

        }// GetService

        #endregion
    }// class
}// namespace
