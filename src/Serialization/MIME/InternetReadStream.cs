/*
 * Event-driven base class for reading internet-message streams. Public calls such as MoveNext,
 * Headers, Flush and Write are turned into events queued to the shared InternetStream processing,
 * and the handlers registered in the constructor answer them. Subclasses supply input reading,
 * header lists and move-next logic through the abstract members. Entering the Processing state
 * triggers OnBeginProcessing. Error events move the stream to Failed unless it is already Closed.
 */
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Serialization.MIME
{
    public abstract class InternetReadStream: InternetStream
    {
        protected class GetHeadersEvent:InternetStreamWaitableEvent
        {
            /// <summary>
            /// The handler fills this before completing the event; the waiting caller then reads
            /// it.
            /// </summary>
            public IEnumerable<IMimeHeader> Headers;
        }

        protected class MoveNextEvent:InternetStreamWaitableEvent
        {
            /// <summary>
            /// Set by the subclass in OnMoveNext before it completes the event.
            /// </summary>
            public bool Result;
        }

        private readonly MemoryStream _buffer;
        private readonly Queue<GetHeadersEvent> _headerwaiters;

        protected abstract int ReadInput(byte[] buffer,int offset,int length);
        protected abstract void OnMoveNext(MoveNextEvent e);
        protected abstract void OnBeginProcessing();
        protected abstract void OnDataAvailable();


        protected abstract IEnumerable<IMimeHeader> OnGetHeaders();

        public IEnumerable<IMimeHeader> Headers => this.GetHeaders();

        protected InternetReadStream()
        {
            this._buffer = new MemoryStream();
            this._headerwaiters = new Queue<GetHeadersEvent>();


            this.AddHandler<InternetStream.FlushEvent>(this.ProcessFlush);
            this.AddHandler<GetHeadersEvent>(this.ProcessGetHeaders);
            this.AddHandler<MoveNextEvent>(this.ProcessMoveNext);
            this.AddHandler<InternetStream.ErrorEvent>(this.ProcessError);
        }

        public override bool ShowIO => base.ShowIO || ClassTrace.IsTraceEnabled(typeof(InternetReadStreamIOTraceFlag));

        public bool MoveNext()
        {
            // Blocks until the subclass completes the event, and returns the Result it set.
            return this.QueueEvent(new MoveNextEvent()).WaitAndValidate().Result;
        }

        protected override void OnStateChanged(InternetStream.StateBase sold,InternetStream.StateBase snew)
        {
            base.OnStateChanged(sold,snew);
            // Fires only on entry from a non-Processing state, so moving between Processing states
            // does not restart processing.
            if(!(sold is Processing) && snew is Processing)
            {
                this.OnBeginProcessing();
            }
            if(snew is Failed failed)
            {
                this.Warning($"W2376-01: internet stream [{this}] enter failed state:\n"+failed.Error.ToSummaryString());
            }

        }

        private void ProcessGetHeaders(GetHeadersEvent e)
        {
            try
            {
                // ToList copies the headers, so later header changes don't reach the caller, and
                // enumeration errors come back through Complete.
                e.Headers = this.OnGetHeaders().ToList();
                e.Complete(null);
            }
            catch(Exception x)
            {
                e.Complete(x);
            }
        }

        private void ProcessFlush(InternetStream.FlushEvent e)
        {
            // Flush has no effect on reading; the event is only logged as unhandled.
            this.ReportUnhandledEvent(e);
        }

        private void ProcessMoveNext(MoveNextEvent e)
        {
            this.OnMoveNext(e);
        }

        private void ProcessError(InternetStream.ErrorEvent e)
        {
            // if we get an error in the closed state the
            // error will occure fater closure completes,
            // we ignore the condidition.

            if(State is Closed)
            {
                ReportUnhandledEvent(e);
            }
            else
            {
                // Any other state is replaced by Failed holding the error, which OnStateChanged
                // then logs as a warning.
                SetState(new Failed(e.Error));
            }
        }


        protected void ReportUnhandledEvent(object e)
        {
            Log.Warning("[{0}] state [{1}] event [{2}] unhandled.",this,State,e);
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        /// <summary>
        /// Input is fed by writing to this stream; Write queues a WriteEvent and returns without
        /// waiting for it.
        /// </summary>
        public override bool CanWrite => true;

        /// <summary>
        /// The stream is forward-only: Length, Position, Seek and SetLength all throw
        /// NotImplementedException.
        /// </summary>
        public override long Length => throw new NotImplementedException();

        public override long Position
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public override void Flush()
        {
            Log.Warning("[{0}] flush ignored.",this);
            this.QueueEvent(new FlushEvent());
        }

        public override long Seek(long offset,SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }


        public override void Write(byte[] buffer,int offset,int count)
        {
            this.QueueEvent(new WriteEvent(buffer,offset,count));
        }

        /// <summary>
        /// Unlike MoveNext, a failure here is wrapped in an ApplicationException that keeps the
        /// original error as its inner exception.
        /// </summary>
        private IEnumerable<IMimeHeader> GetHeaders()
        {
            var e = new GetHeadersEvent();
            this.QueueEvent(e);
            e.Wait();

            if(e.Error != null)
            {
                throw new ApplicationException($"[{this}] failed to read headers.",e.Error);
            }

            return e.Headers;
        }
    }
}
