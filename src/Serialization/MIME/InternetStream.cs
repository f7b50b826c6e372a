using System;
using Serialization.MIME.Headers;
using System.Collections.Generic;
using System.IO;

namespace Serialization.MIME
{
    /// <summary>
    /// This is the base class for the mail classes to do representation and serialization of
    /// structured TCP-based content including MIME and IMAPv4 etc.
    /// </summary>
    public abstract class InternetStream : Stream
    {
        /// <summary>
        /// Construct the InternetStream with the basic components and state machine.
        /// </summary>
        protected InternetStream()
        {
            // The machine is created before the handlers are registered because AddHandler
            // forwards to it; swapping these lines would dereference a null field.
            _machine = new Machine(this);

            // Read and write calls are turned into events and run by the machine's handlers, so
            // derived classes override OnReadContent or ProcessWrite rather than Read or Write.
            AddHandler<ReadEvent>(ProcessRead);
            AddHandler<WriteEvent>(ProcessWrite);

            // Interlocked keeps ids distinct when streams are constructed on several threads at
            // once; the first stream gets 10000001 because the seed starts at 10000000.
            ID = System.Threading.Interlocked.Increment(ref _seed);
        }

        /// <summary>
        /// Gets hold of a unique integer id for this <see cref="InternetStream"/>. This is useful for diagnostic purposes.
        /// </summary>
        protected int ID { get; }

        /// <summary>
        /// Gets hold of a value indicating whether verbose tracing is enabled for this <see cref="InternetStream"/>.
        /// </summary>
        public virtual bool Verbose
        {
            // Each trace switch is looked up on every access rather than cached, so turning a flag
            // on takes effect for streams that already exist.
            get => Common.ClassTrace.IsTraceEnabled(typeof(InternetStreamVerboseTraceFlag));
        }

        /// <summary>
        /// Gets hold of a value indicating whether we want to print warning messages for this <see cref="InternetStream"/>.
        /// </summary>
        public virtual bool ShowWarnings
        {
            get => Common.ClassTrace.IsTraceEnabled(typeof(InternetStreamWarningsTraceFlag));
        }

        /// <summary>
        /// Gets hold of a value indicating whether we want to print state editions for this <see cref="InternetStream"/>.
        /// </summary>
        public virtual bool ShowState
        {
            get => Common.ClassTrace.IsTraceEnabled(typeof(InternetStreamStateTraceFlag));
        }

        /// <summary>
        /// Gets hold of a value indicating whether we want to print events (from closing etc.) for this <see cref="InternetStream"/>.
        /// </summary>
        public virtual bool ShowEvents
        {
            get => Common.ClassTrace.IsTraceEnabled(typeof(InternetStreamEventsTraceFlag));
        }

        /// <summary>
        /// Gets hold of a value indicating whether we want to print stack events (down/error/up) for this <see cref="InternetStream"/>.
        /// </summary>
        public virtual bool ShowStack
        {
            get => Common.ClassTrace.IsTraceEnabled(typeof(InternetStreamStackTraceFlag));
        }

        /// <summary>
        /// Gets hold of a value indicating whether we want to print the I/O of this <see cref="InternetStream"/>.
        /// </summary>
        public virtual bool ShowIO
        {
            get => Common.ClassTrace.IsTraceEnabled(typeof(InternetStreamIOTraceFlag));
        }

        /// <summary>
        /// Prints supplied message when verbose mode is on.
        /// </summary>
        /// <param name="message"></param>
        protected void Trace(string message)
        {
            if (Verbose)
            {
                // The stream's own ToString is padded to 30 characters so messages from several
                // streams line up in the log.
                Common.Log.Debug("[{0,-30}] {1}", this, message);
            }
        }

        /// <summary>
        /// Prints supplied message when showwarning mode is on.
        /// </summary>
        /// <param name="message"></param>
        protected void Warning(string message)
        {
            if (ShowWarnings)
            {
                Common.Log.Warning("{0}", message);
            }
        }

        /// <inheritdoc/>
        public sealed override int Read(byte[] buffer, int offset, int count)
        {
            var rev = new ReadEvent(buffer, offset, count);

            // Read blocks until a handler completes the event; if no handler ever calls Complete,
            // the caller waits forever.
            QueueEvent(rev);
            rev.Wait();

            // Errors raised inside the machine are carried back on the event and rethrown here on
            // the caller's thread, wrapped so the inner exception is kept.
            if (rev.Error != null)
            {
                throw new Exceptions.MimeFormatException("E2590-14: MIME [" + this?.ToString() + "] failed to read content.", rev.Error);
            }

            // Result is whatever OnReadContent set; a result of 0 is the usual stream signal for
            // end of input.
            return rev.Result;
        }

        /// <summary>
        /// Called whenever the underlying state machine transists to a new state.
        /// </summary>
        /// <param name="sold"></param>
        /// <param name="snew"></param>
        protected virtual void OnStateChanged(StateBase sold, StateBase snew)
        {
        }

        /// <summary>
        /// Returns the current <see cref="StateBase"/> of the <see cref="InternetStream"/>.
        /// </summary>
        protected StateBase State
        {
            get => _machine.State;
        }

        /// <summary>
        /// Sets the new <see cref="StateBase"/> of the <see cref="InternetStream"/>.
        /// </summary>
        /// <param name="snew"></param>
        protected void SetState(StateBase snew)
        {
            // State changes go through the machine so that OnAfterStateChange runs and tracing and
            // OnStateChanged fire.
            _machine.SetState(snew);
        }

        /// <summary>
        /// Queues an event up to the underlying state machine.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="e"></param>
        /// <returns></returns>
        protected T QueueEvent<T>(T e)
        {
            _machine.QueueEvent(e);
            // The same event is returned so callers can chain a wait, as in QueueEvent(new
            // FlushEvent()).WaitAndValidate().
            return e;
        }

        /// <summary>
        /// Adds a handler for an event <typeparamref name="T"/> to the underlying state machine.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="a"></param>
        protected void AddHandler<T>(Action<T> a)
        {
            _machine.AddHandler(a);
        }

        private readonly Machine _machine;

        /// <summary>
        /// Validates the state of the stream.
        /// </summary>
        /// <param name="inside"></param>
        /// <exception cref="InvalidOperationException"></exception>

        protected void ValidateEventProcessing(bool inside)
        {
            // Guards methods that may only run on the machine's processing path (inside true) or
            // only from outside it (inside false).
            if (_machine.IsProcessing != inside)
            {
                throw new InvalidOperationException("[" + this?.ToString() + "] must" + (inside ? "" : " not") + " be in event-processing.");
            }
        }

        /// <summary>
        /// Processes a call to the <see cref="ReadEvent"/> event on the underlying state machine.
        /// </summary>
        /// <param name="e"></param>

        protected void ProcessRead(ReadEvent e)
        {
            try
            {
                // Any exception from OnReadContent is handed to the waiting reader instead of
                // escaping into the machine, so one failed read does not stop event processing.
                OnReadContent(e);
            }
            catch (Exception x)
            {
                e.Complete(x);
                return;
            }
        }

        /// <summary>
        /// Processes a call to the <see cref="WriteEvent"/> event on the underlying state machine.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void ProcessWrite(WriteEvent e)
        {
            try
            {
                // Thrown and caught at once so the failure travels the same path as any other
                // handler error and reaches the writer through Complete.
                throw new NotSupportedException("E2204-25: stream [" + this?.ToString() + "] does not support write.");
            }
            catch (Exception x)
            {
                e.Complete(x);
                return;
            }
        }

        /// <summary>
        /// Called when we are reading content from the stream.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnReadContent(ReadEvent e)
        {
            // The base class cannot read; a derived class that reads must override this and
            // complete the event itself.
            throw new NotSupportedException("E2584-09: [" + this?.ToString() + "] does not support reading.");
        }

        /// <summary>
        /// Represents a state in the machine.
        /// </summary>
        protected abstract class StateBase
        {
            protected StateBase() 
                {}

            public override string ToString()
                => GetType().Name;
        }

        /// <summary>
        /// Marks a state on entering which a headered stream discards the headers read so far.
        /// </summary>
        protected interface IHeadersReset
        {
        }

        /// <summary>
        /// Represents the initial state in the machine.
        /// </summary>
        protected class Initial : StateBase
        {
        }

        /// <summary>
        /// Represents the intermediate processing state in the machine.
        /// </summary>
        protected class Processing : StateBase
        {
        }

        /// <summary>
        /// Represents the failed state in the machine.
        /// </summary>
        protected class Failed : StateBase
        {
            /// <summary>
            /// Represents the error that transistioned the <see cref="InternetStream"/> to the <see cref="Failed"/> state.
            /// </summary>
            public readonly Exception Error;

            /// <summary>
            /// Constructs the <see cref="Failed"/> state, with error details.
            /// </summary>
            /// <param name="error"></param>
            public Failed(Exception error)
            {
                // The cause is kept on the state so later operations can report why the stream
                // failed.
                Error = error;
            }
        }

        /// <summary>
        /// Represents the EOF state in the machine.
        /// </summary>
        protected class EndOfFile : StateBase
        {
        }

        /// <summary>
        /// Represents the Closed state in the machine.
        /// </summary>
        protected class Closed : StateBase
        {
        }

        private class Machine : Common.EventStateMachine<object, StateBase>
        {
            /// <summary>
            /// Constructs a new state machine.
            /// </summary>
            /// <param name="parent"></param>
            public Machine(InternetStream parent) : base(new Initial())
            {
                _parent = parent;
            }

            /// <summary>
            /// Occurs after the underlying state machine changed state.
            /// </summary>
            /// <param name="sold"></param>
            /// <param name="snew"></param>
            protected override void OnAfterStateChange(StateBase sold, StateBase snew)
            {
                base.OnAfterStateChange(sold, snew);
                // Either switch is enough to log transitions, so turning on event tracing also
                // shows state changes.
                if (_parent.ShowEvents || _parent.ShowState)
                {
                    Common.Log.Information("[{0,-30}] state [{1,-40}] ====> [{2}]", _parent, sold, snew);
                }

                // Subclasses are notified only after the base bookkeeping and logging are done.
                _parent.OnStateChanged(sold, snew);
            }

            /// <summary>
            /// Occurs before some event is going to be processed.
            /// </summary>
            /// <param name="e"></param>
            protected override void OnBeforeEventProcess(object e)
            {
                if (_parent.ShowEvents)
                {
                    Common.Log.Debug("[{0,-30}] state [{1,-40}] +++++ [{2}]", _parent, State, e);
                }

                base.OnBeforeEventProcess(e);
            }

            /// <summary>
            /// Occurs after some event has completed processing.
            /// </summary>
            /// <param name="e"></param>
            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);

                if (_parent.ShowEvents)
                {
                    Common.Log.Debug("[{0,-30}] state [{1,-40}] ----- [{2}]", _parent, State, e);
                }
            }

            /// <summary>
            /// Returns whether state <paramref name="snew"/> is the same as state <paramref name="sold"/>.
            /// </summary>
            /// <param name="sold"></param>
            /// <param name="snew"></param>
            /// <returns></returns>
            protected override bool AreStatesEqual(StateBase sold, StateBase snew)
            {
                // States are compared by reference, so setting a fresh instance of the same state
                // class still counts as a change and fires the notifications.
                return System.Object.ReferenceEquals(sold, snew);
            }

            private readonly InternetStream _parent;
        }

        /// <summary>
        /// An abstract base class for events used by the state machine.
        /// </summary>
        protected abstract class InternetStreamEvent
        {
            protected InternetStreamEvent() 
                {}

            public override string ToString()
                => GetType().Name;
        }

        /// <summary>
        /// Represents a waitable event used by the state machine.
        /// </summary>
        protected abstract class InternetStreamWaitableEvent : Common.WaitableEvent
        {
            public override string ToString()
                => GetType().Name;
        }

        /// <summary>
        /// Represents a call to Write on the state machine.
        /// </summary>
        protected class WriteEvent : InternetStreamWaitableEvent
        {
            /// <summary>
            /// Constructs a new <see cref="WriteEvent"/>.
            /// </summary>
            /// <param name="buffer"></param>
            /// <param name="offset"></param>
            /// <param name="count"></param>
            public WriteEvent(byte[] buffer, int offset, int count)
            {
                Buffer = buffer;
                Offset = offset;
                Count = count;
            }

            /// <summary>
            /// Represents the buffer containing the data being written.
            /// </summary>
            public readonly byte[] Buffer;
            /// <summary>
            /// Represents the offset into the buffer where data starts.
            /// </summary>
            public readonly int Offset;
            /// <summary>
            /// Represents the number of bytes being written.
            /// </summary>
            public readonly int Count;

            /// <inheritdoc />
            public override string ToString()
                => base.ToString() + "(" + Count.ToString() + ")";
        }

        /// <summary>
        /// Represents a call to Read on the state machine.
        /// </summary>
        protected class ReadEvent : InternetStreamWaitableEvent
        {

            /// <summary>
            /// Constructs a new <see cref="ReadEvent"/>.
            /// </summary>
            /// <param name="buffer"></param>
            /// <param name="offset"></param>
            /// <param name="count"></param>
            public ReadEvent(byte[] buffer, int offset, int count)
            {
                Buffer = buffer;
                Offset = offset;
                Count = count;
            }

            /// <summary>
            /// Represents the buffer containing the data being read.
            /// </summary>
            public readonly byte[] Buffer;
            /// <summary>
            /// Represents the offset into the buffer where data starts.
            /// </summary>
            public readonly int Offset;
            /// <summary>
            /// Represents the number of bytes being read.
            /// </summary>
            public readonly int Count;
            /// <summary>
            /// Represents the result of the read operation, i.e. how many bytes were actually read.
            /// </summary>
            public int Result;

            /// <inheritdoc />
            public override string ToString()
                => base.ToString() + "(" + Result.ToString() + ")";
        }

        /// <summary>
        /// Represents a call to Flush on the state machine.
        /// </summary>
        protected class FlushEvent : InternetStreamWaitableEvent
        {
        }


        /// <summary>
        /// Represents a call to Error on the state machine.
        /// </summary>
        protected class ErrorEvent : InternetStreamEvent
        {
            /// <summary>
            /// Constructs a new <see cref="ErrorEvent"/>.
            /// </summary>
            /// <param name="error"></param>
            public ErrorEvent(Exception error)
            {
                Error = error;
            }

            /// <summary>
            /// Represents the error that is the cause.
            /// </summary>
            public readonly Exception Error;

            /// <inheritdoc />
            public override string ToString()
                => GetType().Name + "(" + Error?.GetType()?.Name + ")";
        }

        /// <summary>
        /// Represents a table of implementations of <see cref="IMimeHeader"/> given their case-insensitive names.
        /// </summary>
        protected static readonly Dictionary<string, System.Type> _headertypes;

        /// <summary>
        /// A static constructor that initializes somme specific MIME <see cref="IMimeHeader"/> implementing classes into the table of types.
        /// </summary>
        static InternetStream()
        {
            // The comparer ignores case, so the mixed spellings below match headers written in any
            // case; a second key differing only in case would make Add throw.
            _headertypes = new Dictionary<string, Type>(System.StringComparer.InvariantCultureIgnoreCase);

            _headertypes.Add("content-disposition", typeof(ContentDispositionHeader));
            _headertypes.Add("Content-Transfer-Encoding", typeof(ContentTransferEncodingHeader));
            _headertypes.Add("Content-Type", typeof(ContentTypeHeader));
            _headertypes.Add("from", typeof(FromHeader));
            _headertypes.Add("message-id", typeof(MessageIdentificationHeader));
            _headertypes.Add("reply-to", typeof(ReplyToIdentificationHeader));
            _headertypes.Add("date", typeof(DateHeader));
            _headertypes.Add("subject", typeof(SubjectHeader));
            _headertypes.Add("to", typeof(ToHeader));
            _headertypes.Add("cc", typeof(CcHeader));
            _headertypes.Add("received", typeof(ReceivedHeader));
            _headertypes.Add("return-path", typeof(ReturnPathHeader));
            _headertypes.Add("dkim-signature", typeof(DkimSignatureHeader));
            _headertypes.Add("mime-version", typeof(MIMEVersionHeader));
        }

        /// <summary>
        /// Knows how to parse header <paramref name="name"/> with its accompanying value <paramref name="value"/> to an appropriate <see cref="IMimeHeader"/> element.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static IMimeHeader ParseHeader(string name, string value)
        {
            if (_headertypes.TryGetValue(name, out var t))
            {
                // Every mapped type needs a public constructor taking (string name, string value)
                // and must derive from InternetHeader, otherwise creation or the cast throws.
                return (InternetHeader)System.Activator.CreateInstance(t, name, value);
            }
            else
            {
                // Unknown header names are not rejected; they are kept as generic headers.
                return new SomeInternetHeader(name, value);
            }
        }

        /// <summary>
        /// Represents the seed from which the identifiers of <see cref="InternetStream"/>s are generated.
        /// </summary>
        private static int _seed = 10000000;
        /// <summary>
        /// Represents the default buffer size of an <see cref="InternetStream"/>.
        /// </summary>
        public const int DefaultBufferSize = 4096;

        /// <summary>
        /// Gets or sets whether UTF-8 is enabled for this <see cref="InternetStream"/>.
        /// </summary>
        public bool EnableUTF8 { get; set; }

        /// <summary>
        /// Returns whether the underlying state machine is currently processing an event.
        /// </summary>
        protected bool IsProcessing
        {
            get => _machine.IsProcessing;
        }
    }
}
