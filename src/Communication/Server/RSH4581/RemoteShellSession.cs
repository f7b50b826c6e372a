using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Sockets;

namespace Communication.Server.RSH4581
{
    using Common;

    using Communication.Server.RSH4581.Abstract;

    /// <summary>
    /// One client connection; reading, command execution and result sending each run one at a time,
    /// tracked by the three flags.
    /// </summary>
    internal class RemoteShellSession : RemoteShellStatefulObject
    {
        private readonly Lazy<IShellService> _service;
        private readonly Queue<CommandEvent> _commandqueue;
        private readonly Queue<ResultEvent> _resultqueue;

        private bool _reading;
        private bool _executing;
        private bool _sending;

        private CommandBuffer InputBuffer { get; }

        private IShellService Service => _service.Value;

        private RemoteShellServer Server { get; }
        private TcpClient NetworkClient { get; }
        private RemoteShellClientInfo Info { get; }

        private NetworkStream IO { get; }

        public RemoteShellSession(RemoteShellServer server, TcpClient client)
        {
            this.Server = server ?? throw new ArgumentNullException(nameof(server));
            this.NetworkClient = client ?? throw new ArgumentNullException(nameof(client));
            IO = NetworkClient.GetStream();
            //  .NET provides access to the UNDERLYING Win32 socket.
            Info = new RemoteShellClientInfo();
            Info.RemoteEndpoint = NetworkClient.Client.RemoteEndPoint;
            // Lazy so the service factory runs only when the first command executes, with Info
            // already filled in.
            _service = new Lazy<IShellService>(ValidateService);
            _commandqueue = new Queue<CommandEvent>();
            _resultqueue = new Queue<ResultEvent>();
            InputBuffer = new CommandBuffer();
            Trace(true, "M4581-23: RSH session [{0}] created.", Info.RemoteEndpoint);

            AddHandler<ReadStartEvent>(ProcessReadStart);
            AddHandler<ReadCompleteEvent>(ProcessReadComplete);
            AddHandler<CommandEvent>(ProcessCommand);
            AddHandler<ResultEvent>(ProcessResult);
            AddHandler<SendCompleteEvent>(ProcessSendComplete);
            AddHandler<ExecuteCompleteEvent>(ProcessExecuteComplete);
            AddHandler<RemoteShellStatefulObject.ErrorEvent>(ProcessError);
            AddHandler<RemoteShellStatefulObject.DisposeEvent>(ProcessDispose);
            AddHandler<CloseEvent>(ProcessClose);

            // The first read is queued from another task so it does not run inside the
            // constructor.
            Task.Factory.StartNew(() => this.QueueEvent(new ReadStartEvent()));
        }

        private IShellService ValidateService()
        {
            if (this.Server.ServiceFactory == null)
            { throw new NotSupportedException("E4581-26: service factory unavailable."); }

            IShellService service =
                    this.Server.ServiceFactory(Info);

            return service;
        }

        protected virtual Boolean Verbose => ClassTrace.IsTraceEnabled(typeof(RemoteShellSession));

        /**
        ** DISPOSE PATTERN
        **/
        protected override void Dispose(bool disposing)
        {
            // Disposal is queued; the actual base disposal happens when leaving Final.
            this.QueueEvent(new RemoteShellStatefulObject.DisposeEvent());
        }
        /**
        ** EVENT HANDLERS
        **/

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            // Entering either terminal state closes the socket and tells the server, which then
            // removes and disposes this session.
            if ((State is Failed) || (State is Closed))
            {
                NetworkClient.Close();

                Server.ReportSessionClosed(this);
            }
        }

        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);
            if (sold is Final)
            { base.Dispose(true); }
        }

        private void ProcessReadStart(ReadStartEvent e)
        {
            // The first ReadStartEvent moves Initial to Running; later ones only start reads.
            if (State is Initial)
            { SetState(new Running()); }

            // The _reading flag keeps a single ReadAsync outstanding on the stream.
            if ((State is Running) && !_reading)
            {
                int start;
                int extent;

                try
                {
                    // False means no free space in the buffer, and no read is started.
                    if (InputBuffer.GetBuffer(out start, out extent))
                    {
                        IO.ReadAsync(InputBuffer.Buffer, start, extent)
                            .ContinueWith(
                                t =>
                                {
                                    Exception error = t.Exception;

                                    if (error != null)
                                    { this.QueueEvent(new ErrorEvent(error)); }
                                    else
                                    { this.QueueEvent(new ReadCompleteEvent(t.Result)); }
                                });
                        // Set after issuing the read; the continuation only queues an event, so
                        // the flag is seen before ReadCompleteEvent is handled.
                        _reading = true;
                    }
                }
                catch (ObjectDisposedException)
                {
                    //  The I/O operation handling the network stream
                    //      may observe it disposed during shutdown.
                }
                catch (Exception ex)
                { this.QueueEvent(new ErrorEvent(ex)); }
            }
        }

        private void ProcessReadComplete(ReadCompleteEvent e)
        {
            try
            {
                if ((State is Running) && _reading)
                {
                    _reading = false;

                    // A zero result commits nothing but still drains any complete lines.
                    InputBuffer.CommitBytes(e.Result);

                    // One read may hold several lines; each is queued as its own command in
                    // arrival order.
                    while (true)
                    {
                        String command = InputBuffer.ReadLine();

                        if (command == null)
                        {
                            //  No line present in the command buffer,
                            //      wait for more characters.
                            break;
                        }
                        else
                        {
                            Trace(Verbose, "W4581-24: RSH command received:", command);
                            this.QueueEvent(new CommandEvent(command));
                        }
                    }

                    // A zero-byte read means the peer closed its side, so the session moves to
                    // Closed instead of reading again.
                    if (0 < e.Result)
                    { this.QueueEvent(new ReadStartEvent()); }
                    else
                    { this.QueueEvent(new CloseEvent()); }
                }
                else
                { ReportUnhandledEvent(e); }
            }
            catch (Exception ex)
            { this.QueueEvent(new ErrorEvent(ex)); }
        }

        private void ProcessCommand(CommandEvent e)
        {
            if (State is Running)
            {
                _commandqueue.Enqueue(e);

                CommandQueueFlush();
            }
            else
            { ReportUnhandledEvent(e); }
        }

        private void ProcessResult(ResultEvent e)
        {
            if (State is Running)
            {
                _resultqueue.Enqueue(e);

                // On a terminating result the session closes at once; the queued text is not
                // flushed first.
                if (e.SessionTerminated)
                { this.QueueEvent(new CloseEvent()); }
                else
                { ResultQueueFlush(); }
            }
            else
            { ReportUnhandledEvent(e); }
        }

        private void ProcessExecuteComplete(ExecuteCompleteEvent e)
        {
            if (State is Running)
            {
                // Commands run strictly one at a time; this clears the guard so the next queued
                // command can start.
                if (_executing)
                { _executing = false; }

                CommandQueueFlush();
            }
            else
            { ReportUnhandledEvent(e); }
        }

        private void ProcessSendComplete(SendCompleteEvent e)
        {
            if (State is Running)
            {
                // Writes are serialized: only one WriteAsync is pending, and the next result is
                // sent after it completes.
                _sending = false;

                ResultQueueFlush();
            }
            else
            { ReportUnhandledEvent(e); }
        }

        private void ProcessError(ErrorEvent e)
        {
            if (!(State is Final) && !(State is Failed))
            {
                // Logged and stored after pruning to the significant inner exception.
                Exception error = e.Error.PruneToSignificant();

                Warning(true, "W4581-27: RSH session error: " + error.Message, error);

                SetState(new Failed(error));
            }
        }

        private void ProcessClose(CloseEvent e)
        {
            if (State is Running)
            { SetState(new Closed()); }
            else
            { ReportUnhandledEvent(e); }
        }

        private void ProcessDispose(DisposeEvent e)
        {
            if (!(State is Final))
            {
                this.SetState(new Final());
            }
        }

        private void ResultQueueFlush()
        {
            if (!_sending && (0 < _resultqueue.Count))
            {
                ResultEvent e = _resultqueue.Dequeue();

                // Results go out as UTF-8; line endings were already added in
                // ServiceInvokeComplete.
                Byte[] send_buffer = e.Content.ToUTF8();

                IO.WriteAsync(send_buffer, 0, send_buffer.Length)
                    .ContinueWith(
                        t =>
                        {
                            Exception error = t.Exception;

                            if (error != null)
                            { this.QueueEvent(new ErrorEvent(error)); }
                            else
                            { this.QueueEvent(new SendCompleteEvent()); }
                        });

                _sending = true;
            }
        }

        private void CommandQueueFlush()
        {
            if (!_executing && (0 < _commandqueue.Count))
            {
                CommandEvent command = _commandqueue.Dequeue();

                try
                {
                    ServiceInvokeStart(command);

                    // Set only after the call starts; if starting throws, the flag stays clear and
                    // the session fails.
                    _executing = true;
                }
                catch (Exception ex)
                { this.QueueEvent(new ErrorEvent(ex)); }
            }
        }

        private void ServiceInvokeStart(CommandEvent e)
        {
            // The continuation runs on a pool thread and only queues events back into this object.
            Service.ExecuteCommand(e.Line)
                .ContinueWith(ServiceInvokeComplete);
        }

        private void ServiceInvokeComplete(Task<RemoteShellResult> t)
        {
            String result;
            RemoteShellResult message = null;
            Boolean close;

            Exception error = t.Exception;

            if (error != null)
            {
                Warning(true, "W4581-25: command failed: " + error.Message);

                result = error.ToSummaryString();
                // A faulting command ends the session after its error summary is queued.
                close = true;
            }
            else
            {
                message = t.Result;

                result = message.Content;

                // Ensures each reply ends with CRLF, e.g. "ok" becomes "ok\r\n".
                if (!result.EndsWith("\r\n")) result += "\r\n";

                close = message.SessionTerminated;
            }

            this.QueueEvent(new ResultEvent(result, close));

            // No ExecuteCompleteEvent on close, so no further queued command starts.
            if(!close)  this.QueueEvent(new ExecuteCompleteEvent());
        }

        private class Closed : StateBase
        {
            public Closed() { }
        }

        private class ReadStartEvent : EventBase { }
        private class ReadCompleteEvent : EventBase
        {
            public Int32 Result { get; }
            public ReadCompleteEvent(Int32 result)
            {
                Result = result;
            }
        }
        private class CommandEvent : EventBase
        {
            public String Line { get; }
            public CommandEvent(String line)
            {
                Line = line;
            }
        }
        private class ResultEvent : EventBase
        {
            public String Content { get; }
            public Boolean SessionTerminated { get; }
            public ResultEvent(String content, Boolean terminated)
            {
                Content = content;
                SessionTerminated = terminated;
            }
        }
        private class SendCompleteEvent : EventBase { }
        private class ExecuteCompleteEvent : EventBase { }
        private class CloseEvent : EventBase { }
    }
}
