/*
 * Base state machine for client operations, where each state is a one-shot object. SetState runs
 * ExitState, replaces State and then runs EnterState. EnterState raises Completed when a Complete
 * state is entered and calls Done on the context when Final is entered. Incoming messages arrive
 * through Transact, which holds a per-operation lock for the whole call and runs OnTransactBefore
 * once and OnTransact once per message. Transact turns any exception into Failed and returns the
 * messages that Send queued during the call. Outside a call, Send goes straight to the context,
 * and SetFailed opens its own call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Security;
using BRIVOTEC.Storage;
using BRIVOTEC.Consensus.Exceptions;
using Common;
using DRATAVEL.Data;
using System.Threading;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Consensus.Client.Abstract;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Storage.Serialization;

namespace BRIVOTEC.Consensus.Client.Operations.Abstract
{
    public abstract class Operation : IDisposable
    {
        #region States

        //
        // One-shot object representing a state of an operation, defined
        // by its child classes. Each class implements the unique behavior
        // for an operation state.
        //
        protected abstract class StateBase
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        protected abstract class Complete : StateBase
        {
        }

        protected class Initial : StateBase
        {
        }

        protected class Succeeded : Complete
        {
        }

        protected class Failed : Complete
        {
            public Exception Error { get; private set; }

            public Failed(String message)
            {
                Error = new ApplicationException(message);
            }

            public Failed(Exception error)
            {
                Error = error;
            }
        }

        protected class Final : StateBase
        {
        }

        #endregion

        /// <summary>
        /// Used by Send outside a call and by CallExit to send messages. Entering Final calls Done
        /// on it only if it is set.
        /// </summary>
        internal IOperationContext Context
        {
            get;
            set;
        }

        public Exception Error
        {
            // Null unless the current state is Failed.
            get { return (State as Failed)?.Error; }
        }

        public bool IsCompleted
        {
            get { return State is Complete; }
        }

        public virtual bool IsTicketRequired
        {
            // True when a security context is present but no ticket has been assigned yet.
            get { return Ticket == null && Security != null; }
        }

        protected StateBase State
        {
            get;
            private set;
        }

        public bool WasStarted
        {
            // Any state other than Initial counts, including Final reached by disposing an
            // operation that never ran.
            get { return !(State is Initial); }
        }

        public IClientSecurityContext Security { get; set; }

        public IContingentAccessTicket Ticket { get; set; }

        public event EventHandler Completed;

        /// <summary>
        /// Held from CallEnter until CallExit. Send and SetFailed test it with Monitor.IsEntered to
        /// learn whether they run inside a call on the current thread.
        /// </summary>
        private readonly Object _syncroot = new object();

        public Operation()
        {
            // The sequence number appears in ToString, which tells instances of the same type
            // apart in the logs.
            _sequence = ObjectNumberFactory.GetNextID();
            State = new Initial();
        }

        #region Diagnostics

        protected virtual Boolean ShowVerbose { get { return false; } }
        protected virtual Boolean ShowState { get { return false; } }
        protected virtual Boolean ShowCall { get { return false; } }

        private int _sequence = 0;

        public override string ToString()
        {
            return GetType().Name + "(" + _sequence + ")";
        }

        protected void Trace(bool condition, String message, params Object[] data)
        {
            if (!condition) return;

            // The {0,-30} format pads the operation name to 30 characters so log lines line up.
            Log.CreateDebug()
               .WithHeader("[{0,-30}] {1}", this, message)
               .WithData(data)
               .Submit();
        }

        protected void TraceCall(String message)
        {
            if (!ShowCall) return;

            Log.Create(LogSeverity.highlight)
               .WithHeader("[{0,-30}] {1}", this, message)
               .Submit();
        }

        protected void Warning(bool condition, String message, params Object[] data)
        {
            if (!condition) return;

            Log.Create(LogSeverity.warning)
               .WithHeader("[{0,-30}] {1}", this, message)
               .WithData(data)
               .Submit();
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing moves the operation to Final, which releases it from its context. Final is not
        /// a Complete state, so Completed is not raised.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            SetState(new Final());
        }

        #region Call batching

        /// <summary>
        /// Collects the messages sent while the lock is held; disposing the context ends the call.
        /// </summary>
        protected class CallContext : IDisposable
        {
            public bool IsTransact { get; private set; }
            public Operation Operation { get; private set; }
            public List<Message> OutgoingMessages { get; private set; }

            public CallContext(Operation operation, bool transact)
            {
                Operation = operation;
                OutgoingMessages = new List<Message>();
                IsTransact = transact;
            }

            public void Dispose()
            {
                Operation.CallExit(this);
            }
        }

        private CallContext _current = null;
        protected static readonly IReadOnlyList<Message> NoMessages = new List<Message>();

        /// <summary>
        /// Takes the lock before replacing _current, so only one call per operation runs at a time
        /// across threads.
        /// </summary>
        protected CallContext CallEnter(bool transact, string origin)
        {
            Monitor.Enter(_syncroot);
            _current = new CallContext(this, transact);
            TraceCall("+++++ CALL from [" + origin + "] ...");
            return _current;
        }

        /// <summary>
        /// A context that is no longer current is ignored. Messages from a non-transact call are
        /// sent only after Monitor.Exit, so Context.Send never runs under the lock. Messages from a
        /// transact call are returned by Transact instead.
        /// </summary>
        protected void CallExit(CallContext call)
        {
            if (_current == call)
            {
                call = _current;
                _current = null;
                TraceCall("----- CALL");
                Monitor.Exit(_syncroot);

                if (!call.IsTransact)
                {
                    foreach (var message in call.OutgoingMessages)
                    {
                        Context.Send(this, message);
                    }
                }
            }
        }

        /// <summary>
        /// Queues only when this thread holds the lock and a call is open. Otherwise, for example
        /// from a background task, the message is sent at once.
        /// </summary>
        protected void Send(Message message)
        {
            if (Monitor.IsEntered(_syncroot) && _current != null)
            {
                _current.OutgoingMessages.Add(message);
            }
            else
            {
                Context.Send(this, message);
            }
        }

        #endregion

        /// <summary>
        /// A Failed state is logged with its pruned error before the switch. ExitState still sees
        /// the old State, and EnterState sees the new one.
        /// </summary>
        protected void SetState(StateBase snew)
        {
            var sold = State;

            var failed = snew as Failed;
            if (failed != null)
            {
                var error = failed.Error.PruneToSignificant();
                Warning(true, "W4762-31: CUBE operation failed: " + error.Message, error);
            }

            ExitState(sold, snew);
            Trace(ShowVerbose || ShowState, "M4754-10: state [" + State.ToString().PadRight(30) + "] ----> ["
                                     + (snew?.ToString()) + "] ...");
            State = snew;
            EnterState(sold, snew);
        }

        protected virtual void OnTransactBefore()
        {
        }

        /// <summary>
        /// Tests State, which SetState has already set to snew.
        /// </summary>
        protected virtual void EnterState(StateBase sold, StateBase snew)
        {
            if (State is Complete)
            {
                TriggerCompleted();
                return;
            }
            else if (State is Final)
            {
                Context?.Done(this);
                return;
            }
        }

        protected virtual void ExitState(StateBase sold, StateBase snew)
        {
        }

        /// <summary>
        /// For example, in Transact(a, b) where OnTransact(a) throws, the operation moves to
        /// Failed, b is still passed to OnTransact, and messages queued both before and after the
        /// error are returned.
        /// </summary>
        public IEnumerable<Message> Transact(params Message[] messages)
        {
            List<Message> outgoing = new List<Message>();

            using (var call = CallEnter(true, "Transact(" + messages.FirstOrDefault() + ")"))
            {
                OnTransactBefore();

                foreach (var message in messages)
                {
                    try
                    {
                        OnTransact(message);
                    }
                    catch (Exception error)
                    {
                        Warning(true, "W4077-12: CUBE operation [" + this + "] transact error: " + error.Message, error);
                        SetState(new Failed(error));
                    }
                }

                // Copied while the call is still open, because disposing the context clears
                // _current.
                outgoing.AddRange(call.OutgoingMessages ?? NoMessages);
            }

            return outgoing;
        }

        /// <summary>
        /// A ServiceStatusMessage fails the operation with its status code and error message; any
        /// other message that reaches this handler is only logged.
        /// </summary>
        protected virtual void OnTransact(Message message)
        {
            var status = message as ServiceStatusMessage;

            if (status != null)
            {
                SetState(new Failed(new ServiceStatusException(status.StatusCode, status.ErrorMessage)));
                return;
            }

            Warning(true, "W3950-01: message [" + message + "] was not used in state [" + State + "].");
        }

        private void TriggerCompleted()
        {
            // Passes null event args, and handlers run on whichever thread caused the completion.
            Completed?.Invoke(this, null);
        }

        protected void SetFailed(string message)
        {
            SetFailed(new ApplicationException(message));
        }

        /// <summary>
        /// Inside a call on this thread, the Failed state is set directly. Otherwise a non-transact
        /// call is opened, so the change is serialized under the lock and any messages it sends are
        /// flushed on exit.
        /// </summary>
        public void SetFailed(Exception error)
        {
            if (Monitor.IsEntered(_syncroot))
            {
                SetState(new Failed(error));
                return;
            }

            using (CallEnter(false, "SetFailed(" + error?.Message + ")"))
            {
                SetState(new Failed(error));
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the attached content cannot be deserialized, after
        /// logging a warning.
        /// </summary>
        protected IContentLocator ExtractContentLocator(AttachResult attachresult)
        {
            IContentLocator locator;

            try
            {
                var serializer = new ContentLocatorSerializer();

                locator = serializer.Deserialize(attachresult.Content);
            }
            catch (Exception error)
            {
                Warning(true, "W4077-07: CUEB storage content locator loading failed.", error);
                locator = null;
            }

            return locator;
        }
    }
}
