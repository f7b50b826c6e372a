/*
 * Defines the shared vocabulary of a layered engine: the state classes its state machine moves
 * through, the event objects queued to that machine, and the abstract operations that subclasses
 * must supply. States are grouped by empty marker interfaces, so handlers in derived classes test
 * a capability with an "is" check instead of listing concrete states; for example, every class
 * deriving from Opening or Closing counts as transitioning. Events come in two kinds: plain
 * EngineEvent records, and WaitableEngineEvent objects built on Common.WaitableEvent, which are
 * completed with an optional error and can be waited on. The class also gives each engine instance
 * a sequence number for log headers, and trace switches that combine settable properties with
 * class trace flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Common;
using SOLDATRA.Diagnostics;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Interfaces;
using SOLDATRA.Parser;

namespace SOLDATRA.Engine.Implementation
{
    internal abstract class Engine00Abstract : IEngine
    {
        protected const int ReadBufferSize = 4096;

        #region serial

        bool _traceschema;

        /// <summary>
        /// Shared by all engine instances and incremented atomically in the constructor, so each
        /// engine gets its own number: the first engine built gets 1, the second 2, and ToString
        /// shows it as "TypeName(2)".
        /// </summary>
        static int _seqseed;
        int _sequence;

        #endregion

        #region class defintion

        /// <summary>
        /// ToString returns the concrete type name, so state logs read as "Installing" or "Opened"
        /// without any per-class override.
        /// </summary>
        protected abstract class StateBase
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Marker interface: while the current state carries it, Engine02OpenClose parks incoming
        /// open and close events in its transition waiter queue instead of completing them.
        /// </summary>
        protected interface ITransitioning
        {
        }

        /// <summary>
        /// Marker interface: entering a state that carries it completes every parked open and close
        /// waiter and requeues the parked execute and schema events into the machine.
        /// </summary>
        protected interface ICompleteTransition
        {
        }

        /// <summary>
        /// Base for the startup steps; because it carries ITransitioning, Installing, Connecting
        /// and SchemaInitialization all make open and close callers wait.
        /// </summary>
        protected abstract class Opening : StateBase, ICanExecute, ITransitioning
        {
        }

        protected interface ICanExecute
        {
        }

        protected abstract class Closing : StateBase, ITransitioning
        {
        }

        /// <summary>
        /// Initial state of the machine, and a resting state, so reaching it after a close releases
        /// waiters.
        /// </summary>
        protected class Closed : StateBase, ICompleteTransition
        {
        }

        protected class Installing : Opening { }

        protected class Connecting : Opening { }

        protected class SchemaInitialization : Opening { }

        /// <summary>
        ///     Fully opened and okay state.
        /// </summary>
        protected class Opened : StateBase, ICanExecute, ICompleteTransition
        {
        }

        /// <summary>
        /// Both schema states are transitioning, so open and close requests that arrive during them
        /// are parked as well.
        /// </summary>
        protected class SchemaPending : StateBase, ICanExecute, ITransitioning { }

        protected class SchemaWait : StateBase, ICanExecute, ITransitioning { }

        /// <summary>
        /// Resting state that records the state it replaced and the error; parked waiters are
        /// completed with Error when it is entered, and later open calls get the same Error.
        /// </summary>
        protected class Failed : StateBase, ICompleteTransition
        {
            public Exception Error { get; }
            public StateBase Previous { get; }

            public Failed(StateBase previous, Exception error)
            {
                Error = error;
                Previous = previous;
            }

            public override string ToString()
            {
                // Null-conditional access keeps this from throwing on a null error; it then prints
                // "Failed()".
                return base.ToString() + "(" + Error?.GetType()?.Name + ")";
            }
        }

        /// <summary>
        /// Entered by ProcessClose when BeginClose reports that closing did not finish at once; it
        /// is transitioning, so the close event stays parked.
        /// </summary>
        protected class ClosingUnMount : Closing, ICanExecute { }

        protected class ClosingNotMounted : Closing { }

        #endregion

        #region general events
        protected abstract class EngineEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        protected abstract class WaitableEngineEvent : Common.WaitableEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// SchemaRequested is set through ValidateSchemaEvent.SetRequested; building a second
        /// ValidateSchemaEvent with the same initiator then throws.
        /// </summary>
        protected abstract class WaitableSchemaEvent : WaitableEngineEvent
        {
            public bool SchemaRequested;
        }


        protected class CheckInstallationEvent : WaitableEngineEvent
        {
            public LibraryStatus Status;
        }

        /// <summary>
        /// When installation checks are not supported this is queued with IsInstalled true and
        /// Status null; otherwise IsInstalled is true only when the check produced a non-null
        /// Status.
        /// </summary>
        protected class InstallationResultEvent : EngineEvent
        {
            public LibraryStatus Status;
            public bool IsInstalled;
        }

        protected class OpenEvent : WaitableEngineEvent
        {
        }

        protected class ConnectCompleteEvent : EngineEvent { }

        protected class CloseEvent : WaitableEngineEvent { }

        protected class ValidateSchemaEvent : EngineEvent
        {
            public WaitableSchemaEvent Initiator { get; }

            /// <summary>
            /// A null initiator is allowed and is what the SchemaInitialization state uses; a
            /// non-null initiator whose SchemaRequested flag is already true throws E2125-08.
            /// </summary>
            public ValidateSchemaEvent(WaitableSchemaEvent initiator = null)
            {
                Initiator = initiator;

                if(Initiator?.SchemaRequested ?? false)
                    throw new InvalidOperationException("E2125-08: schema was requested already once, it must not be requested twice.");
            }

            public void SetRequested()
            {
                if(Initiator != null) Initiator.SchemaRequested = true;
            }
        }

        protected class SchemaModifiedEvent : EngineEvent { }

        protected class SchemaReceivedEvent : EngineEvent
        {
            public readonly ValidateSchemaEvent Validate;
            public readonly ExecuteEvent Completed;

            public SchemaReceivedEvent(ExecuteEvent e, ValidateSchemaEvent ev)
            {
                Completed = e;
                Validate = ev;
            }
        }

        protected class SchemaLoadedEvent : EngineEvent { }

        /// <summary>
        /// Inputs are fixed at construction; Result is left for the handling code to fill in before
        /// the event is completed.
        /// </summary>
        protected class ParseSQLEvent : WaitableEngineEvent
        {
            public readonly IEnumerable<IParameterInfo> Parameters;
            public readonly SQLParserOptions Options;
            public readonly string SQLText;
            public IDataEngineCodelet Result;
            public ParseSQLEvent(string sql, IEnumerable<IParameterInfo> p, SQLParserOptions opt)
            {
                SQLText = sql;
                Parameters = p;
                Options = opt;
            }
        }

        protected class ExecuteEvent : WaitableEngineEvent
        {
            public LogicalConnection LC;
            public bool AllocatedLC;
            public readonly object Command;
            public readonly bool IsInternal;
            public readonly bool IsSchemaRead;
            public EngineExecuteOptions Options { get; }

            public int Disposition;
            public EngineExecuteResult Result;

            ExecuteEvent()
            {
            }

            /// <summary>
            /// Builds fresh options carrying the given connection; releaselc is stored as
            /// AllocatedLC, and LC is read back from the options so both fields name the same
            /// connection.
            /// </summary>
            public ExecuteEvent(object command, LogicalConnection c, bool isinternal, bool releaselc, bool schemaread)
                : this()
            {
                Command = command;
                IsInternal = isinternal;
                IsSchemaRead = schemaread;
                AllocatedLC = releaselc;
                Options = new EngineExecuteOptions();
                Options.LogicalConnection = c;
                LC = (LogicalConnection)Options.LogicalConnection;
            }

            /// <summary>
            /// With null options a new EngineExecuteOptions is used; LC is then whatever connection
            /// the options hold, cast to LogicalConnection, and IsInternal, IsSchemaRead and
            /// AllocatedLC keep their false defaults.
            /// </summary>
            public ExecuteEvent(object command, EngineExecuteOptions options = null)
                : this()
            {
                Command = command;
                Options = options ?? new EngineExecuteOptions();
                LC = (LogicalConnection)Options.LogicalConnection;
            }

            public override string ToString()
            {
                return base.ToString() + "(" + LC?.ID + "," +
                    Command.GetType().Name + "," +
                    (IsSchemaRead ? "S" : "") + (IsInternal ? "I" : "") +
                    ")";
            }
        }

        protected class ExecuteCompleteEvent : EngineEvent
        {
            public readonly ExecuteEvent E;
            public ExecuteCompleteEvent(ExecuteEvent e)
            {
                E = e;
            }

            public override string ToString()
            {
                return base.ToString() + "(" + E?.LC?.ID + ")";
            }
        }

        protected class ReleaseLogicalConnectionEvent : EngineEvent
        {
            public readonly LogicalConnection C;

            public ReleaseLogicalConnectionEvent(LogicalConnection c)
            {
                C = c;
            }
        }

        protected class CatalogActionEvent : WaitableSchemaEvent
        {
            public readonly Action<ICatalog> Action;

            public CatalogActionEvent(Action<ICatalog> action)
            {
                Action = action;
            }
        }

        protected class ErrorEvent : EngineEvent
        {
            public Exception Error { get; }

            public ErrorEvent(Exception ex)
            {
                Error = ex;
            }
        }

        #endregion

        protected Engine00Abstract()
        {
            _sequence = Interlocked.Increment(ref _seqseed);
        }

        #region configuration
        /// <summary>
        /// These read the class trace flags on every access, so enabling a flag at run time takes
        /// effect without rebuilding the engine.
        /// </summary>
        protected virtual bool ShowEvents => Common.ClassTrace.IsTraceEnabled(typeof(EngineEventsTraceFlag));

        protected virtual bool ShowState => Common.ClassTrace.IsTraceEnabled(typeof(EngineStateTraceFlag));

        protected virtual bool ShowMessages => Common.ClassTrace.IsTraceEnabled(typeof(EngineMessagesTraceFlag));
        protected virtual bool ShowExecute => Common.ClassTrace.IsTraceEnabled(typeof(EngineExecuteTraceFlag));

        public bool ShowMessage { get; set; }
        public bool ShowInstructions { get; set; }
        /// <summary>
        /// True when either the explicit setting or the trace flag is on; setting false only clears
        /// the explicit part and cannot silence an enabled flag.
        /// </summary>
        public bool ShowSchema
        {
            get => _traceschema || Common.ClassTrace.IsTraceEnabled(typeof(EngineAdapterSchemaTraceFlag));
            set => _traceschema = value;
        }



        bool _verbose;

        /// <summary>
        /// Same combination as ShowSchema: the class trace flag can still turn verbose output on
        /// after Verbose is set false.
        /// </summary>
        public bool Verbose
        {
            get => _verbose || Common.ClassTrace.IsTraceEnabled(typeof(EngineVerboseTraceFlag));
            set => _verbose = value;
        }

        protected static bool ShowInstallation => false;

        protected bool ShowHandles => Common.ClassTrace.IsTraceEnabled(typeof(EngineHandlesTraceFlag));

        #endregion

        #region logging

        public override string ToString() => this.GetType().Name + "(" + _sequence + ")";

        /// <summary>
        /// With Conditional, calls are dropped at compile time unless VERBOSE is defined, and their
        /// arguments are then not evaluated either.
        /// </summary>
        [Conditional("VERBOSE")]
        protected void TraceVM(string message)
        {
            Common.Log.Debug("[{0,-30}] {1}", this, message);
        }

        /// <summary>
        /// Compiled in only when DEBUG is defined, and then it logs only while the handle trace
        /// flag is on.
        /// </summary>
        [Conditional("DEBUG")]
        protected void TraceVMHandle(string message)
        {
            this.Trace(ShowHandles, message);
        }

        /// <summary>
        /// The header is prefixed with this engine's ToString, left-aligned in a 30-character
        /// column, so lines from different engines can be told apart.
        /// </summary>
        protected void Trace(bool condition, Common.LogSeverity severity, string message, params object[] data)
        {
            if (condition)
                Common.Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                this.Trace(true, Common.LogSeverity.debug, message, data);
        }

        protected void Warning(string message, params object[] data)
        {
            this.Warning(true, message, data);
        }

        /// <summary>
        /// Unlike Trace, the warning header is the message alone, without the engine name prefix.
        /// </summary>
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.CreateWarning()
                    .WithHeader(message)
                    .WithData(data)
                    .Submit();
        }

        /// <summary>
        /// On a false condition the message is logged as an error with the current stack trace
        /// before the ApplicationException with the same text is thrown.
        /// </summary>
        protected void Check(bool condition, string message)
        {
            if (!condition)
            {
                Common.Log.CreateError()
                    .WithHeader(message)
                    .WithStackTrace().Submit();
                throw new ApplicationException(message);
            }
        }

        protected void ReportUnhandledEvent(object e)
        {
            Common.Log.Warning("W3548-03: [{0}] unhandled event [{1}] in state [{2}].", this, e, this.State);
        }

        /// <summary>
        /// Trailing carriage returns, line feeds and spaces are trimmed, so "done\r\n" is logged as
        /// "done", tagged with the catalog name in single quotes.
        /// </summary>
        protected void ReportPrint(string message)
        {
            if (ShowMessages)
            {
                message = message.TrimEnd('\r', '\n', ' ');
                Common.Log.Create(Common.LogSeverity.network)
                    .WithHeader("M4221-33: VDB catalog " + CatalogName.Quote(Common.QuoteFormat.SingleQuoteEscapeDuplicate) + " message: " + message)
                    .Submit();
            }
        }

        #region exceptions

        /// <summary>
        /// Null-conditional access keeps the header buildable when either the exception or the
        /// current state is null.
        /// </summary>
        protected void ReportError(Exception ex)
        {
            Common.Log.CreateError()
                .WithHeader("E2125-16: SOLDATRA engine error [" + ex?.GetType()?.Name + "] in state [" + (this.State?.ToString()) + "]:")
                .WithExceptionData(ex)
                .Submit();
        }
        #endregion

        #endregion


        /// <summary>
        /// Object-typed public face over AllocateConnection and ReleaseConnection; CloseConnection
        /// casts its argument, so it accepts only what OpenConnection handed out or another
        /// LogicalConnection.
        /// </summary>
        public object OpenConnection() => this.AllocateConnection();
        public void CloseConnection(object lc) => this.ReleaseConnection((LogicalConnection)lc);

        public abstract string FilesDirectory { get; set; }
        public abstract string CatalogName { get; set; }
        public abstract bool IsOpen { get; }
        protected abstract bool IsProcessing { get; }
        public abstract ISQLCompiler Parser { get; }

        protected abstract StateBase State { get; }

        public abstract void Open();
        public abstract void Close();
        /// <summary>
        /// Engine02OpenClose reads the result as "finished at once": true moves BeginConnect
        /// straight to SchemaInitialization and BeginClose straight to Closed, false moves to
        /// Connecting or ClosingUnMount to wait for a later event.
        /// </summary>
        protected abstract bool BeginConnect();
        protected abstract bool BeginClose();

        /// <summary>
        ///     Interface API execute.</summary>
        public abstract IDataEngineResult Execute(
            object argument,
            EngineExecuteOptions options = null);

        protected abstract void ValidateEventProcessing(bool isprocessing);

        /// <summary>
        /// With the default false, entering Installing skips the check and queues an
        /// InstallationResultEvent with IsInstalled true.
        /// </summary>
        protected virtual bool IsInstallationSupported => false;

        protected abstract bool ValidateSchemaPresent(ValidateSchemaEvent e);

        protected abstract LogicalConnection AllocateConnection();

        protected abstract LogicalConnection ValidateConnection(object argument);

        protected abstract void ReleaseConnection(LogicalConnection lc);

        protected abstract void ProcessCatalogAction(CatalogActionEvent e);

        protected abstract void WriteLowLevel(LogicalConnection lc, byte[] commandcode);

        protected abstract Stream ReadLowLevel(LogicalConnection lc);

        protected virtual void ValidateBeforeOpen() { }

        protected abstract void UseCatalog(LogicalConnection lc);

        protected abstract EngineExecuteResult ExecuteWork(LogicalConnection lc, byte[] code);
        protected abstract void LoadSchema(String sql);

        protected abstract byte[] ConvertToCommandCode(object argument);

        /// <summary>
        /// Called by StartConnect only when the instance's open counter first reaches 1, before
        /// ValidateBeforeOpen and BeginConnect.
        /// </summary>
        protected virtual void OnConnectingFirstTime()
        { }
    }
}
