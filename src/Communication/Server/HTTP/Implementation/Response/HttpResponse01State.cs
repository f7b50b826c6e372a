using System;
using System.IO;

using Common;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP.Implementation.Response
{
    /// <summary>
    /// The response's state machine: content written by the handler is buffered; once the
    /// handler is done, the context reads the encoded header and then the content.
    /// </summary>
    public abstract class HttpResponse01State : HttpResponse00Abstract
    {
        private readonly Machine _machine;
        private readonly MemoryStream _buffer = new MemoryStream();
        private byte[] _header;
        private int _headerposition;

        private class Machine : EventStateMachine<object, StateBase>
        {
            private readonly HttpResponse01State _parent;

            public Machine(HttpResponse01State parent) : base(new Initial()) { _parent = parent; }

            protected override void OnAfterStateChange(StateBase sold, StateBase snew)
            {
                base.OnAfterStateChange(sold, snew);
                if (_parent.ShowState) Common.Log.Debug("[{0,-30}] state [{1,-20}] ====> [{2}]", _parent, sold, snew);
            }
        }

        protected HttpResponse01State()
        {
            _machine = new Machine(this);
            _machine.AddHandler<WriteContentEvent>(ProcessWriteContent);
            _machine.AddHandler<ReadHeaderEvent>(ProcessReadHeader);
            _machine.AddHandler<ReadContentEvent>(ProcessReadContent);
            _machine.AddHandler<WriteFinishEvent>(ProcessWriteFinish);
            _machine.AddHandler<CleanupEvent>(ProcessCleanup);
        }

        protected override StateBase State => _machine.State;

        protected override T QueueEvent<T>(T e)
        {
            _machine.QueueEvent(e);
            return e;
        }

        protected void SetState(StateBase snew) => _machine.SetState(snew);

        /// <summary>
        /// The number of content bytes buffered so far.
        /// </summary>
        protected long BufferedLength => _buffer.Length;

        /// <summary>
        /// Whether the header may still change (nothing has been sent).
        /// </summary>
        protected bool IsHeaderWritable => State is IAllowHeaderWriting;

        /// <summary>
        /// Encodes the status line and headers for a body of <paramref name="contentlength"/> bytes.
        /// </summary>
        protected abstract byte[] EncodeHeader(long contentlength);

        internal override bool HasPendingContent() => State is SendBuffered || (State is ContentBuffering && 0 < _buffer.Length);

        private void ProcessWriteContent(WriteContentEvent e)
        {
            if (State is Initial) SetState(new ContentBuffering());

            if (State is IAllowContentWriting)
            {
                _buffer.Write(e.Buffer, e.Offset, e.Length);
                e.Complete();
            }
            else
            {
                e.Complete(new InvalidOperationException("E3153-12: HTTP response [" + this + "] cannot take content in state [" + State + "]."));
            }
        }

        private void ProcessReadHeader(ReadHeaderEvent e)
        {
            try
            {
                if (_header == null)
                {
                    _header = EncodeHeader(_buffer.Length);
                    TraceHeader(System.Text.Encoding.ASCII.GetString(_header));
                    _buffer.Position = 0;
                    SetState(0 < _buffer.Length ? (StateBase)new SendBuffered() : new SendEmptyContent());
                }

                var count = Math.Min(e.Length, _header.Length - _headerposition);
                System.Buffer.BlockCopy(_header, _headerposition, e.Buffer, e.Offset, count);
                _headerposition += count;
                e.Result = count;
                e.Complete();
            }
            catch (Exception ex)
            {
                e.Complete(ex);
            }
        }

        private void ProcessReadContent(ReadContentEvent e)
        {
            if (State is SendBuffered)
            {
                e.Result = _buffer.Read(e.Buffer, e.Offset, e.Length);
                if (0 == e.Result) SetState(new SendCompleted());
            }
            else
            {
                if (State is SendEmptyContent) SetState(new SendCompleted());
                e.Result = 0;
            }
            e.Complete();
        }

        private void ProcessWriteFinish(WriteFinishEvent e)
        {
            if (State is Initial) SetState(new ContentBuffering());
        }

        private void ProcessCleanup(CleanupEvent e)
        {
            OnCleanup();
            SetState(new Final());
            _buffer.Dispose();
            _machine.Dispose();
        }
    }
}
