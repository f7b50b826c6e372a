namespace MIF.Provider
{
    using System;
    using System.Collections.Generic;
    using System.IO.Pipes;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using Common;
    using Common.Stateful;
    using Converters;
    using Diagnostics;
    using MIF.Abstract;
    using MIF.Data;
    using MIF.Extensions;
    using MIF.Serialization;

    /// <summary>
    /// Named pipe server for MI requests: each connected client gets its own PipeContext, and every
    /// pipe step runs as a queued event handled by this state machine.
    /// </summary>
    public class MINamedPipeProvider : MIProvider
    {
        protected class Running : StatefulObject.StateBase
        {
        }

        protected class PipeContextEvent : StatefulObject.EventBase
        {
            public PipeContext PC { get; }

            public PipeContextEvent(PipeContext pc)
            {
                this.PC = pc;
            }
        }

        protected class StartEvent : StatefulObject.EventBase
        {
        }

        protected class PipeInitiateEvent : StatefulObject.EventBase
        {
        }

        protected class PipeConnectedEvent : StatefulObject.EventBase
        {
            public IAsyncResult AR { get; }

            public PipeConnectedEvent(IAsyncResult ar)
            {
                this.AR = ar;
            }
        }

        protected class PipeErrorEvent : PipeContextEvent
        {
            public readonly Exception Error;

            public PipeErrorEvent(PipeContext pc, Exception error) : base(pc)
            {
                this.Error = error;
            }
        }

        protected class ReadStartEvent : PipeContextEvent
        {
            public byte[] Buffer;

            public ReadStartEvent(PipeContext pc) : base(pc)
            {
            }
        }

        protected class ReadCompleteEvent : PipeContextEvent
        {
            public readonly ReadStartEvent Start;
            public readonly IAsyncResult AR;
            public int Bytes;

            public ReadCompleteEvent(ReadStartEvent start, IAsyncResult ar) : base(start.PC)
            {
                this.Start = start;
                this.AR = ar;
            }
        }

        protected class WriteStartEvent : PipeContextEvent
        {
            public WriteStartEvent(PipeContext pc) : base(pc)
            {
            }
        }

        protected class WriteCompleteEvent : PipeContextEvent
        {
            public readonly IAsyncResult AR;

            public WriteCompleteEvent(PipeContext pc, IAsyncResult ar) : base(pc)
            {
                this.AR = ar;
            }
        }

        /// <summary>
        /// Per-connection state: the pipe plus the buffered request bytes and the encoded reply;
        /// disposing it closes the pipe.
        /// </summary>
        protected class PipeContext : IDisposable
        {
            public NamedPipeServerStream Pipe { get; }
            public System.IO.MemoryStream Input { get; }
            public System.IO.MemoryStream Output { get; }

            public PipeContext(NamedPipeServerStream pipe)
            {
                this.Pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
                this.Input = new System.IO.MemoryStream();
                this.Output = new System.IO.MemoryStream();
            }

            public void Dispose()
            {
                this.Pipe.Dispose();
                this.Input.Dispose();
                this.Output.Dispose();
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Both buffers are cleared after each reply so the next request on the same connection
            /// starts from an empty frame.
            /// </summary>
            public void TransactionCompleted()
            {
                this.Input.SetLength(0);
                this.Output.SetLength(0);
            }
        }

        /// <summary>
        /// Only one instance at a time waits for a client; it is cleared as it connects and
        /// disposed when the provider reaches Final.
        /// </summary>
        private NamedPipeServerStream _waitingpipe;

        /// <summary>
        /// Open connections keyed by their pipe; entries are removed only in ContextClose.
        /// </summary>
        private readonly Dictionary<NamedPipeServerStream, PipeContext> _pipes;
        private readonly Lazy<string> _pipename;

        public string PipeName => this._pipename.Value;
        private MISerializer Serializer { get; }

        public MINamedPipeProvider()
        {
            // Lazy, so the name is built and traced once, on first use, from the current process
            // id.
            this._pipename = new Lazy<string>(this.ValidatePipeName);
            this._pipes = new Dictionary<NamedPipeServerStream, PipeContext>();
            this.Serializer = new MISerializer();
            this.AddHandler<StartEvent>(this.ProcessStart);
            this.AddHandler<MIStatefulObject.DisposeEvent>(this.ProcessDispose);
            this.AddHandler<PipeInitiateEvent>(this.ProcessPipeInitiate);
            this.AddHandler<PipeConnectedEvent>(this.ProcessPipeConnected);
            this.AddHandler<ReadStartEvent>(this.ProcessReadStart);
            this.AddHandler<ReadCompleteEvent>(this.ProcessReadComplete);
            this.AddHandler<WriteStartEvent>(this.ProcessWriteStart);
            this.AddHandler<WriteCompleteEvent>(this.ProcessWriteComplete);
            this.AddHandler<PipeErrorEvent>(this.ProcessPipeError);
            this.AddHandler<MISourceBase.QueryEvent>(this.ProcessQuery);
        }

        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(MINamedPipeProviderEventsTraceFlag));
        public override String ToString()
        {
            return this.GetType().Name;
        }

        protected void TraceIO(string message, params object[] data)
        {
            if (this.ShowIO)
            {
                Log.Create(LogSeverity.network)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }
        
        private string ValidatePipeName()
        {
            string name = MIPipeNameGenerator.GetPipeName(System.Diagnostics.Process.GetCurrentProcess().Id);
            this.Trace($"M4093-08: using pipe {name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} for MI provider.");
            return name;
        }

        /// <summary>
        /// Each read asks for at most 4096 bytes; larger frames build up in Input over several
        /// reads.
        /// </summary>
        byte[] AllocateBuffer() => new byte[4096];

        public void Start() => this.QueueEvent(new StartEvent());

        protected override void OnStateChanged(StatefulObject.StateBase sold, StatefulObject.StateBase snew)
        {
            base.OnStateChanged(sold, snew);

            // Entering Running starts the first wait for a client; each connection then queues the
            // next wait.
            if (snew is Running)
            {
                this.QueueEvent(new PipeInitiateEvent());
            }
            else if (snew is StatefulObject.Final)
            {
                // release the pipe we are waiting on.
                this._waitingpipe?.Dispose();
            }
        }

        private void ProcessStart(StartEvent e)
        {
            if (this.State is StatefulObject.Initial)
            {
                this.SetState(new Running());
            }
        }

        /// <summary>
        /// Only handled while Running; after Dispose the event is reported instead of opening
        /// another pipe.
        /// </summary>
        private void ProcessPipeInitiate(PipeInitiateEvent e)
        {
            if (this.State is Running)
            {
                try
                {
                    NamedPipeServerStream pipe = this.CreatePipe();
                    // The callback runs on a pool thread, so it only queues an event and
                    // EndWaitForConnection runs in the handler.
                    pipe.BeginWaitForConnection(ar => this.QueueEvent(new PipeConnectedEvent(ar)), pipe);
                    this.Trace($"M4093-09: MI provider waiting on {this.PipeName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} ...");
                    // Stored after BeginWaitForConnection has returned; if creating or waiting
                    // throws, nothing is stored and an ErrorEvent is queued.
                    this._waitingpipe = pipe;
                }
                catch (Exception error)
                {
                    this.QueueEvent(new ErrorEvent(error));
                }
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        private void ProcessPipeConnected(PipeConnectedEvent e)
        {
            // Holds the pipe only until its context is registered; if anything throws before that,
            // the finally block disposes it.
            NamedPipeServerStream pipe = null;

            try
            {
                if (this._waitingpipe != null)
                {
                    pipe = this._waitingpipe;
                    this._waitingpipe = null;

                    // Throws ObjectDisposedException when the waiting pipe was disposed at
                    // shutdown; that case is dropped quietly.
                    pipe.EndWaitForConnection(e.AR);

                    var pc = new PipeContext(pipe);
                    this._pipes.Add(pc.Pipe, pc);

                    this.QueueEvent(new ReadStartEvent(pc));
                    // The context owns the pipe from here, so the finally block must not dispose
                    // it.
                    pipe = null;
                }

                // A new instance is started right after a client connects, so more clients can be
                // accepted while this one is served.
                this.QueueEvent(new PipeInitiateEvent());
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception error)
            {
                this.Warning($"W4093-06: MIF pipe server error [{error.GetType().Name}]: {error.Message}", error);
                this.QueueEvent(new PipeInitiateEvent());
            }
            finally
            {
                pipe?.Dispose();
            }
        }

        private void ProcessReadStart(ReadStartEvent e)
        {
            PipeContext pc = e.PC;

            try
            {
                // The buffer is kept on the start event so later reads for the same frame reuse
                // it.
                e.Buffer = e.Buffer ?? AllocateBuffer();
                e.PC.Pipe.BeginRead(e.Buffer, 0, e.Buffer.Length, ar => this.QueueEvent(new ReadCompleteEvent(e, ar)), null);
            }
            catch (Exception error)
            {
                this.QueueEvent(new PipeErrorEvent(pc, error));
            }
        }

        private void ProcessReadComplete(ReadCompleteEvent e)
        {
            PipeContext pc = e.PC;
            NamedPipeServerStream pipe = pc.Pipe;

            try
            {
                e.Bytes = pipe.EndRead(e.AR);
                // Zero bytes means the client closed its end; that, or a provider no longer
                // Running, closes the context.
                if (0 < e.Bytes && this.State is Running)
                {
                    pc.Input.Write(e.Start.Buffer, 0, e.Bytes);
                    if (this.IsReadMessageComplete(pc))
                    {
                        this.TransactBegin(pc);
                    }
                    else
                    {
                        // The same start event is queued again, so the read continues into the
                        // same buffer until the frame is complete.
                        this.QueueEvent(e.Start);
                    }
                }
                else
                {
                    this.ContextClose(pc);
                }
            }
            catch (Exception error)
            {
                this.QueueEvent(new PipeErrorEvent(pc, error));
            }
        }

        private void ProcessWriteStart(WriteStartEvent e)
        {
            PipeContext pc = e.PC;
            NamedPipeServerStream pipe = pc.Pipe;

            try
            {
                // A copy of the encoded reply is written, so the reply stream can be cleared once
                // the write completes.
                byte[] buffer = pc.Output.ToArray();
                pipe.BeginWrite(buffer, 0, buffer.Length, ar => this.QueueEvent(new WriteCompleteEvent(pc, ar)), null);
            }
            catch (Exception error)
            {
                this.QueueEvent(new PipeErrorEvent(pc, error));
            }
        }

        private void ProcessWriteComplete(WriteCompleteEvent e)
        {
            PipeContext pc = e.PC;
            NamedPipeServerStream pipe = pc.Pipe;

            try
            {
                pipe.EndWrite(e.AR);
                // The buffers are cleared only after the write completes, then the next request on
                // the same connection is read.
                pc.TransactionCompleted();
                this.QueueEvent(new ReadStartEvent(pc));
            }
            catch (Exception error)
            {
                this.QueueEvent(new PipeErrorEvent(pc, error));
            }
        }

        private void ProcessPipeError(PipeErrorEvent e)
        {
            PipeContext pc = e.PC;
            this.Warning("W4095-08: MI provider pipe error:\n" + e.Error.ToSummaryString(), e.Error);
            // The context leaves the pipe table through ContextClose, which also closes the pipe.
            this.ContextClose(pc);
        }

        private void ProcessDispose(MIStatefulObject.DisposeEvent e)
        {
            if (!(this.State is StatefulObject.Final))
            {
                this.SetState(new StatefulObject.Final());
            }
        }

        private void ProcessQuery(MISourceBase.QueryEvent e)
        {
            bool intercepted = false;
            Exception error = null;

            try
            {
                this.Trace(this.ShowIO, "M4109-02: MI ====> query:", e.Parameters.ToDebugString());
                // The event completes in CompleteQuery, not here, when the manager task finishes.
                MIManager.Instance.Query(e.Parameters).ContinueWith(t => this.CompleteQuery(t, e));
                intercepted = true;
            }
            catch (Exception cx)
            {
                e.Result = this.CreateResult().WithException(cx);
                this.Trace(this.ShowIO, "W4109-92: MI <##### result:", e.Result.ToDebugString());
            }

            // Reached without intercept only when starting the query threw; error is still null,
            // and the failure is held in e.Result.
            if (!intercepted)
            {
                e.Complete(error);
            }
        }

        private void CompleteQuery(Task<MIResult> t, MISourceBase.QueryEvent e)
        {
            // A faulted task fills in an error result; Complete is always called with null, so
            // failures reach the caller through the result.
            Exception error = t.Exception;
            if (error != null)
            {
                e.Result = this.CreateResult().WithException(error);
                this.Trace(this.ShowIO, "W4109-02: MI <##### result:", e.Result.ToDebugString());
            }
            else
            {
                e.Result = t.Result;
                this.Trace(this.ShowIO, "M4109-02: MI <==== result:", e.Result.ToDebugString());
            }

            e.Complete(null);
        }

        private NamedPipeServerStream CreatePipe()
        {
            // Up to 10 instances of this name, byte mode, async I/O, and default buffer sizes (0
            // in, 0 out). Mono has no PipeSecurity (it throws PlatformNotSupportedException), so
            // elsewhere than on Windows the pipe is made without an access list.
            NamedPipeServerStream pipe = new NamedPipeServerStream(
                this.PipeName,
                PipeDirection.InOut,
                10,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                0,
                0,
                Environment.OSVersion.Platform == PlatformID.Win32NT ? this.CreatePipeSecurity() : null);

            return pipe;
        }

        private PipeSecurity CreatePipeSecurity()
        {
            // Access goes to every authenticated user, so any signed-in account on the machine may
            // connect.
            var aclaviator = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            PipeSecurity security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(
                aclaviator,
                PipeAccessRights.ReadData
                    | PipeAccessRights.WriteData
                    | PipeAccessRights.ReadAttributes
                    | PipeAccessRights.WriteAttributes
                    | PipeAccessRights.ReadExtendedAttributes
                    | PipeAccessRights.WriteExtendedAttributes
                    | PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                WindowsIdentity.GetCurrent().User,
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            return security;
        }

        private bool IsReadMessageComplete(PipeContext pc) => this.Serializer.IsFrameComplete(pc.Input);

        private void ContextClose(PipeContext pc)
        {
            this._pipes.Remove(pc.Pipe);
            pc.Dispose();
        }

        private void TransactBegin(PipeContext pc)
        {
            object message;
            object complete = null;

            // Status requests are answered at once; queries get their reply later, once the task
            // from Query finishes.
            message = this.Serializer.DeserializeFrame(pc.Input);
            if (message is MIStatus status)
            {
                this.TraceIO("M4096-12: ----> STATUS  " + pc.Input.Length.ToString("D6"), status.ToDebugString());
                complete = this.Status(status);
            }
            else if (message is MIQuery query)
            {
                this.TraceIO("M4096-11: ----> QUERY  " + pc.Input.Length.ToString("D6"), query.ToDebugString());
                this.Query(query).ContinueWith(t => this.TransactComplete(pc, t));
            }
            else
            {
                // The exception is caught in ProcessReadComplete and turned into a PipeErrorEvent,
                // which closes the pipe.
                throw new NotSupportedException($"E4094-05: MI provider message [{message}] was not supported.");
            }

            if (complete != null)
            {
                this.Serializer.SerializeFrame(complete, pc.Output);
                this.TraceIO("M4096-12: <---- STATUS  " + pc.Output.Length.ToString("D6"), complete.ToDebugString());
                this.QueueEvent(new WriteStartEvent(pc));
            }
        }
        /// <summary>
        /// Runs as a task continuation, outside the event queue; a fault becomes an error result so
        /// the client still gets a reply.
        /// </summary>
        private void TransactComplete(PipeContext pc, Task<MIResult> t) {
            MIResult result;
            Exception error = t.Exception;
            if (error != null)
            {
                result = CreateResult().WithException(error);
            }
            else
            {
                result = t.Result;
            }

            if (result != null)
            {
                this.QueuePipeWrite(pc, result);
            }
            else
            {
                // No reply is written, so the connection waits and reads nothing more.
                this.Warning("E4861-02: @TransactComplete: missing result.");
            }
        }

        private void QueuePipeWrite(PipeContext pc, MIResult result)
        {
            this.Serializer.SerializeFrame(result, pc.Output);
            this.TraceIO("M4096-11: <---- RESULT " + pc.Output.Length.ToString("D6"), result.ToDebugString());
            this.QueueEvent(new WriteStartEvent(pc));
        }
    }
}
