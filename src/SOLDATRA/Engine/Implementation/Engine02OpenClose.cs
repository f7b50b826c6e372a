/*
 * Drives opening and closing through the event machine. An open moves Closed to Installing, which
 * optionally checks installation, then StartConnect moves on to Connecting or straight to
 * SchemaInitialization, which queues a ValidateSchemaEvent. Open and close events that arrive
 * while the state is transitioning are parked in _transitionwaiters and completed when a resting
 * state is entered, with the error when that state is Failed; at the same moment parked execute
 * and schema events are queued back into the machine. A close from Opened goes straight to Closed
 * or, when BeginClose needs more time, to ClosingUnMount.
 */
using System;
using System.Linq;
using System.Threading;
using Common;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Parser;
using SOLDATRA.Interfaces;
using SOLDATRA.Exceptions;

namespace SOLDATRA.Engine.Implementation
{
    internal abstract class Engine02OpenClose : Engine01State
    {
        readonly WaitableEventQueue<WaitableEvent> _transitionwaiters;

        protected WaitableEventQueue<WaitableEvent> _schemawaiters = new WaitableEventQueue<WaitableEvent>();
        /// <summary>
        /// Filled outside this class; here they are only drained, back into the event machine,
        /// whenever a resting state is entered.
        /// </summary>
        protected readonly WaitableEventQueue<ExecuteEvent> _executewaiters = new WaitableEventQueue<ExecuteEvent>();

        /// <summary>
        /// Only incremented, so OnConnectingFirstTime runs once per engine instance even if the
        /// engine is closed and opened again.
        /// </summary>
        int _opencount;

        /// <summary>
        /// Only the Opened state counts as open; SchemaPending, SchemaWait and the startup states
        /// do not.
        /// </summary>
        public override bool IsOpen => State is Opened;


        protected Engine02OpenClose()
            : base()
        {
            _transitionwaiters = new WaitableEventQueue<WaitableEvent>();

            this.AddHandler<OpenEvent>(this.ProcessOpen);
            this.AddHandler<ConnectCompleteEvent>(this.ProcessConnectComplete);
            this.AddHandler<InstallationResultEvent>(this.ProcessInstallationResult);
            this.AddHandler<CloseEvent>(this.ProcessClose);
        }

        /// <summary>
        /// The base runs first so that unregistration or failure logging happens before waiters are
        /// released.
        /// </summary>
        protected override void OnStateChanged(StateBase sold, StateBase snew)
        {
            base.OnStateChanged(sold, snew);
            if (snew is ICompleteTransition)
            {
                this.OnEnterTransitionComplete(snew);
            }

            if (snew is Installing)
                this.InstallationStart();

            // Queued without an initiator, so no waitable event is marked as having requested the
            // schema.
            if (snew is SchemaInitialization)
                this.QueueEvent(new ValidateSchemaEvent());

        }

        void OnEnterTransitionComplete(StateBase snew)
        {
            // Wakes every open or close call that was parked while the engine was transitioning;
            // on failure they get its error.
            _transitionwaiters.Complete((snew as Failed)?.Error, null);

            // these are just bridges from the external waiters to the internal event machine.
            this._executewaiters.Requeue(e => this.QueueEvent(e));
            this._schemawaiters.Requeue(e => this.QueueEvent(e));

        }

        void InstallationStart()
        {
            if (this.IsInstallationSupported)
            {
                CheckInstallationEvent e = new CheckInstallationEvent();
                // The completion callback turns the check's outcome back into an event: an error
                // becomes an ErrorEvent, otherwise an InstallationResultEvent.
                e.OnComplete += (object sender, EventArgs args) => InstallationComplete(e);
                this.QueueEvent(e);
            }
            else
            {
                this.QueueEvent(new InstallationResultEvent()
                {
                    IsInstalled = true,
                    Status = null,
                });
            }
        }

        void InstallationComplete(CheckInstallationEvent e)
        {
            Exception ex = e.Error;

            if (ex != null)
            {
                this.QueueEvent(new ErrorEvent(ex));
                return;
            }

            // A null Status means not installed, which ProcessInstallationResult turns into Failed
            // with DatabaseLibraryUnavailableException.
            this.QueueEvent(new InstallationResultEvent()
            {
                Status = e.Status,
                IsInstalled = e.Status != null,
            });
        }

        void StartConnect()
        {
            if (Interlocked.Increment(ref _opencount) == 1)
                this.OnConnectingFirstTime();

            this.ValidateBeforeOpen();

            // True means connecting finished synchronously, so connecting is skipped; false waits
            // in Connecting for a ConnectCompleteEvent.
            if (this.BeginConnect())
            {
                this.SetState(new SchemaInitialization());
            }
            else
            {
                this.SetState(new Connecting());
            }
        }
        #region event handlers for internal hand-off

        /// <summary>
        /// Acts only in Installing; an exception thrown while starting to connect is queued as an
        /// ErrorEvent, which moves the machine to Failed.
        /// </summary>
        void ProcessInstallationResult(InstallationResultEvent e)
        {
            try
            {
                if (this.State is Installing)
                {
                    if (e.IsInstalled)
                    {
                        StartConnect();
                    }
                    else
                    {
                        SetState(new Failed(State, new DatabaseLibraryUnavailableException("E2066-25: database library (LIBDB.DLL) was not found.", null)));
                    }
                }
                else
                    ReportUnhandledEvent(e);
            }
            catch (Exception ex)
            {
                QueueEvent(new ErrorEvent(ex));
            }
        }

        /// <summary>
        /// From Closed the state first becomes Installing, which is transitioning, so the very
        /// first open is parked and completes only once Opened or Failed is reached. In Opened it
        /// completes at once without error, and in Failed it completes with the stored error and no
        /// retry is made.
        /// </summary>
        void ProcessOpen(OpenEvent e)
        {
            Exception error = null;
            bool isqueued = false;
            {
                try
                {
                    if (State is Closed)
                        this.SetState(new Installing());

                    if (State is ITransitioning)
                    {
                        // When the queue declines the event it is completed below rather than left
                        // waiting.
                        isqueued = _transitionwaiters.Enqueue(e);
                    }
                    else if (State is Opened) { }
                    else if (State is Failed)
                    {
                        error = ((Failed)State).Error;
                    }

                    else
                        throw new EngineException(DB_STATUS.E_STATEMENT_ALREADY, "E2124-09: cannot open in state [" + (State?.ToString()) + "].");
                }
                catch (BadImageFormatException bifex)
                {
                    error = this.HandleBadImage(bifex);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }
            // Parked events are completed later by OnEnterTransitionComplete; completing them here
            // too would complete them twice.
            if (!isqueued) e.Complete(error);
        }

        void ProcessConnectComplete(ConnectCompleteEvent e)
        {
            if (this.State is Connecting)
            {
                SetState(new SchemaInitialization());
            }
            else
                ReportUnhandledEvent(e);
        }

        /// <summary>
        /// In Failed no branch matches, so a close only logs warning W4633-15 and completes without
        /// error, leaving the engine in Failed.
        /// </summary>
        void ProcessClose(CloseEvent e)
        {
            Exception error = null;
            bool isqueued = false;
            try
            {
                if (State is ITransitioning)
                    isqueued = _transitionwaiters.Enqueue(e);
                else if (State is Opened)
                {
                    if (this.BeginClose())
                    {
                        SetState(new Closed());
                    }
                    else
                    {
                        SetState(new ClosingUnMount());
                        // ClosingUnMount is not a resting state, so the close stays parked until a
                        // later change to Closed or Failed completes it.
                        isqueued = _transitionwaiters.Enqueue(e);
                    }
                }
                else if (State is Closed) { } // ignore
                else
                    this.Warning("W4633-15: close was not handled in state [" + (State?.ToString()) + "].");
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (!isqueued) e.Complete(error);

        }

        #endregion


        /// <summary>
        /// Logs whether the process is 64- or 32-bit and returns the same exception, so the open
        /// event completes with it.
        /// </summary>
        System.Exception HandleBadImage(BadImageFormatException ex)
        {
            this.Warning("W2784-06: SOLDATRA library VDB bad image format (" + (System.Environment.Is64BitProcess ? "64" : "32") + ").", ex);
            return ex;
        }

        E EnqueueTransitionWaiter<E>(E e) where E : WaitableEvent
        {
            _transitionwaiters.Enqueue(e);

            return null;
        }
    }
}
