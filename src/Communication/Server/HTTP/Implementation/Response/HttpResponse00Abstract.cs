/*
 * Defines the shared core of an HTTP response whose behaviour is driven by state objects and
 * queued events. Each state is a small nested class, and the marker interfaces it implements,
 * IAllowHeaderWriting and IAllowContentWriting, record which writes that state permits. Work
 * reaches the response as event objects passed to the abstract QueueEvent. Waitable events carry a
 * buffer slice, and read events also carry a Result count. Derived classes supply the context, the
 * request, the current state and the queue. This part adds trace switches, logging helpers and
 * overridable hooks for header composition and cleanup.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Web;

using Communication.Diagnostics;
using Communication.Server.HTTP.Abstract;
using Common;

namespace Communication.Server.HTTP.Implementation.Response
{
    /// <summary>
    /// This class represents an abstract HTTP response.
    /// </summary>
    public abstract partial class HttpResponse00Abstract : HttpResponseBase, IHttpResponseToWriteStream
    {
        /// <summary>
        /// 64 * 1024 gives 65536 bytes.
        /// </summary>
        protected const long DefaultChunkSize = 64 * 1024;
        /// <summary>
        /// Returns the same Context object, seen through the IHttpContextToResponse interface that
        /// the context type must implement for this to compile.
        /// </summary>
        internal IHttpContextToResponse C2R
        {
            get { return this.Context; }
        }

        /// <summary>
        /// Created once per instance in the constructor, so derived code has a private object to
        /// lock on instead of locking on the response itself.
        /// </summary>
        protected object StateLock { get; private set; }

        public HttpResponse00Abstract()
        {
            this.StateLock = new object();
        }

        protected int ID { get; private set; }

        protected abstract Communication.Server.HTTP.Implementation.Context.HttpContext010State Context { get; }

        /// <summary>
        /// Unlike the Summary, Headers and IO switches, which are read from the context, the Events
        /// and State switches are class-wide trace flags.
        /// </summary>
        protected bool ShowEvents
        {
            get { return ClassTrace.IsTraceEnabled(typeof(HttpResponseEventsTraceFlag)); }
        }

        protected bool ShowState
        {
            get { return ClassTrace.IsTraceEnabled(typeof(HttpResponseStateTraceFlag)); }
        }

        protected bool ShowSummary
        {
            get { return this.Context.ShowSummary; }
        }

        protected bool ShowHeaders
        {
            get { return this.Context.ShowHeaders; }
        }

        protected bool ShowIO
        {
            get { return this.Context.ShowIO; }
        }

        protected abstract bool IsChunkedTransferEncodingSupported { get; }

        protected abstract HttpLocalRequest Request { get; }

        /// <summary>
        /// Reads both Context and Request, so it only works once a derived class has supplied them.
        /// </summary>
        public override string ToString()
        {
            return this.GetType().Name + "(" + this.Context.ID.ToString() + ", " + this.Request.LocalRequestID.ToString() + ")";
        }

        /// <summary>
        /// With Conditional("VERBOSE"), calls are dropped unless the caller is compiled with that
        /// symbol, and their arguments are then not evaluated either.
        /// </summary>
        [Conditional("VERBOSE")]
        protected void Trace(string message, params object[] data)
        {
            Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// The message is used directly as the header and is not prefixed with this response's
        /// ToString, unlike Trace.
        /// </summary>
        protected void Warning(string message, params object[] data)
        {
            Common.Log.CreateWarning().WithHeader(message).WithData(data).Submit();
        }

        protected abstract StateBase State { get; }

        protected abstract void TraceHeader(string header);

        internal abstract bool HasPendingContent();

        /// <summary>
        /// Returns the event so that a caller can chain a wait on it, as the write path does.
        /// </summary>
        protected abstract T QueueEvent<T>(T e);

        protected virtual void OnComposeHeader(StringBuilder sb)
        {
        }

        protected virtual void OnCleanup()
        {
        }

        /// <summary>
        /// ToString yields the class name, so a state prints as, for example, "SendChunked" in
        /// trace output.
        /// </summary>
        protected abstract class StateBase
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Common base for the three states in which the header or content is being transmitted.
        /// </summary>
        protected abstract class SendingState : StateBase
        {
        }

        // An initial state
        protected class Initial : StateBase, IAllowHeaderWriting
        {
        }

        // A state of buffering content
        protected class ContentBuffering : StateBase, IAllowHeaderWriting, IAllowContentWriting
        {
        }

        // The content is fully buffered, we are sending header and content
        protected class SendBuffered : SendingState
        {
        }

        // The content is empty, we are sending header only
        protected class SendEmptyContent : SendingState
        {
        }

        // We are using Chunked Transfer Encoding to transfer content chunk by chunk
        protected class SendChunked : SendingState, IAllowContentWriting
        {
            /// <summary>
            /// The only mutable data held by any state; it starts false when chunked sending
            /// begins.
            /// </summary>
            public bool HandlerFinished = false;
        }

        protected class SendCompleted : StateBase
        {
        }

        protected class Final : StateBase
        {
        }

        /// <summary>
        /// Base for events that nobody waits on, such as finish and cleanup, as opposed to the
        /// waitable base below.
        /// </summary>
        protected abstract class HttpResponseEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        protected abstract class HttpResponseWaitableEvent : WaitableEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        protected class WriteContentEvent : HttpResponseWaitableEvent
        {
            public readonly byte[] Buffer;
            public readonly int Offset;
            public readonly int Length;

            public WriteContentEvent(byte[] buffer, int offset, int length)
            {
                this.Buffer = buffer;
                this.Offset = offset;
                this.Length = length;
            }

            public override string ToString()
            {
                // Prints only the length, for example "WriteContentEvent(512)", not the bytes.
                return base.ToString() + "(" + this.Length.ToString() + ")";
            }
        }

        protected class WriteFinishEvent : HttpResponseEvent
        {
        }

        protected class ReadHeaderEvent : HttpResponseWaitableEvent
        {
            public readonly byte[] Buffer;
            public readonly int Offset;
            public readonly int Length;
            /// <summary>
            /// Not set by the constructor; whoever processes the event fills it in, and it is read
            /// after completion.
            /// </summary>
            public int Result;

            public ReadHeaderEvent(byte[] buffer, int offset, int length)
            {
                this.Buffer = buffer;
                this.Offset = offset;
                this.Length = length;
            }
        }

        protected class ReadContentEvent : HttpResponseWaitableEvent
        {
            public readonly byte[] Buffer;
            public readonly int Offset;
            public readonly int Length;
            public int Result;

            public ReadContentEvent(byte[] buffer, int offset, int length)
            {
                this.Buffer = buffer;
                this.Offset = offset;
                this.Length = length;
            }

            public override string ToString()
            {
                // Printing before completion shows Result as 0.
                return base.ToString() + "(" + this.Length.ToString() + ", " + this.Result.ToString() + ")";
            }
        }

        protected class CleanupEvent : HttpResponseEvent
        {
        }
    }
}
