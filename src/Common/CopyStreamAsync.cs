using System;
using System.IO;
using System.Net;
using System.Net.Http;

// ReSharper disable InconsistentNaming

namespace Common {
	// Full copy streams

	/// <summary>
	/// Convenient class to copy stream data from the source stream to the destination stream asynchronously.
	/// Especially useful to reply data from the local file to the HttpListener stream.
	/// </summary>
	public class CopyStreamAsync {
		// State

		/// <summary>
		/// Base state class.
		/// </summary>
		protected abstract class StateBase {
			public override string ToString() => GetType().Name;

			protected StateBase() {}
}

		/// <summary>
		/// Initial copy state.
		/// </summary>
		protected class Initial : StateBase {
			public Initial() {}
		}

		/// <summary>
		/// Streams are opened, copy is initiated.
		/// </summary>
		protected class Running : StateBase {
			public Running() {}
		}

		/// <summary>
		/// Final state of the copy machine. It is set once when stream copy is finished.
		/// </summary>
		protected class Final : StateBase {
			public readonly Exception Error;

			public Final(Exception error) {
				Error = error;
			}
		}


		// Event

		/// <summary>
		/// Base copy event class.
		/// </summary>
		protected abstract class CopyStreamEvent {
			public override string ToString() => GetType().Name;

			protected CopyStreamEvent() {}
		}

		/// <summary>
		/// Event that is sent to the state machine by the 'Start' method in order to start copy process.
		/// </summary>
		protected class StartEvent : CopyStreamEvent {
			public StartEvent() {}
		}

		/// <summary>
		/// Event that synchronously starts BeginRead stream operation.
		/// </summary>
		protected class ReadBeginEvent : CopyStreamEvent {
			public ReadBeginEvent() {}
		}

		/// <summary>
		/// Event that is sent when asynchronous read operation is complete.
		/// </summary>
		protected class ReadCompleteEvent : CopyStreamEvent {
			public readonly IAsyncResult Result;

			public ReadCompleteEvent(IAsyncResult result) {
				Result = result;
			}
		}

		/// <summary>
		/// Event that is sent to start transfer chunk of read bytes into destination stream.
		/// </summary>
		protected class WriteBeginEvent : CopyStreamEvent {
			public readonly ReadCompleteEvent  Read;
			public readonly int                Length;

			public byte[] Buffer {
				get {
					return (byte[])Read.Result.AsyncState;
				}
			}

			public WriteBeginEvent(ReadCompleteEvent read, int length) {
				Read = read;
				Length = length;
			}
		}

		/// <summary>
		/// Event that is sent when asynchronous write operation is completed.
		/// </summary>
		protected class WriteCompleteEvent : CopyStreamEvent {
			public readonly IAsyncResult Result;

			public WriteBeginEvent Write {
				get {
					return (WriteBeginEvent)Result.AsyncState;
				}
			}

			public WriteCompleteEvent(IAsyncResult result) {
				Result = result;
			}
		}

		/// <summary>
		/// Event that is sent when the transfer is complete.
		/// </summary>
		protected class TransferCompleteEvent : CopyStreamEvent {
			public TransferCompleteEvent() {}
		}

		/// <summary>
		/// The exception event is sent to the state machine whenever ANY exception occurs in the lower layer.
		/// State machine proceeds to 'Final' state thus announcing that the request is complete (and aborted).
		/// </summary>
		protected class ErrorEvent : CopyStreamEvent {
			public readonly Exception Error;

			public ErrorEvent(Exception error) {
				Error = error;
			}
		}


		// Machine

		#region Machine

		private class Machine : EventStateMachine<object, StateBase> {
			private readonly CopyStreamAsync _parent;

			public Machine(CopyStreamAsync parent)
				: base(new Initial()) {
				_parent = parent;
			}

			protected override void OnAfterStateChange(StateBase sold, StateBase snew) {
				base.OnAfterStateChange(sold, snew);

				if (_parent.ShowEvents)
					Log.Highlight("[{0,-30}] state [{1,-30}] ====> [{2}]", _parent, sold, snew);

				_parent.OnStateChanged(sold, snew);
			}

			protected override void OnAfterEventProcess(object e) {
				base.OnAfterEventProcess(e);

				if (_parent.ShowEvents)
					Log.Debug("[{0,-30}] state [{1,-30}] ----- [{2}]", _parent, State, e);
			}
}

		#endregion


		// Public members

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="source">The source stream.</param>
		/// <param name="destination">The destination stream.</param>
		public CopyStreamAsync(Stream source, Stream destination) {
			// Neither stream is closed or disposed by this class; the caller keeps ownership of
			// both.
			From                             = source;
			To                               = destination;
			BufferSize                       = DetermineBufferSize(source);

			_machine                         = new Machine(this);

			// One handler per event type; every step of the copy runs as a queued event.
			AddHandler<StartEvent>           (ProcessStart);
			AddHandler<ReadBeginEvent>       (ProcessReadBegin);
			AddHandler<ReadCompleteEvent>    (ProcessReadComplete);
			AddHandler<WriteBeginEvent>      (ProcessWriteBegin);
			AddHandler<WriteCompleteEvent>   (ProcessWriteComplete);
			AddHandler<TransferCompleteEvent>(ProcessTransferComplete);
			AddHandler<ErrorEvent>           (ProcessError);
		}

		/// <summary>
		/// Automatically determines buffer size.
		/// </summary>
		/// <param name="source">The source stream.</param>
		/// <returns>Buffer size</returns>
		private int DetermineBufferSize(Stream source) {
			// For a seekable source the buffer fits the remaining bytes: 10,000 left gives 10,000,
			// 200,000 gives 65,536, and 1,000,000 gives 524,288. With nothing left the buffer is
			// empty, the first read returns 0 and the copy completes at once.
			if (source.CanSeek) {
				long dif = source.Length - source.Position;

				if (dif < DefaultBufferSize)
					return (int)dif;

				return dif < DefaultBufferSize * 8 ? DefaultBufferSize : DefaultBufferSize * 8;
			}

			return DefaultBufferSize;
		}

		public override string ToString() {
			return GetType().Name + "(" + GetHashCode() + ")";
		}

		#region Debugging

		protected virtual bool ShowState {
			get { return Verbose; }
		}

		protected virtual bool ShowEvents {
			get { return Verbose; }
		}

		public bool Verbose { get; set; }

		protected void Check(bool condition, string message = null) {
			if (!condition)
				throw new ApplicationException(message ?? "E4294-09: copy stream async check.");
		}

		#endregion


		protected void AddHandler<E>(Action<E> action) {
			_machine.AddHandler(action);
		}

		protected E QueueEvent<E>(E e) {
			_machine.QueueEvent(e);
			return e;
		}

		protected StateBase State {
			get {
				return _machine.State;
			}
		}

		protected void SetState(StateBase snew) {
			_machine.SetState(snew);
		}


		/// <summary>
		/// Only one handler is kept; a later call replaces it. The handler gets null when the copy
		/// succeeds.
		/// </summary>
		public CopyStreamAsync WhenCompleted(Action<Exception> handler) {
			Completed = handler;
			return this;
		}

		/// <summary>
		/// The handler receives the length of each chunk written, not the running total.
		/// </summary>
		public CopyStreamAsync WhenProgress(Action<int> handler) {
			Progress = handler;
			return this;
		}

		/// <summary>
		/// Replaces the size picked by the constructor. The range is 4,096 to 16,777,216 inclusive.
		/// Call it before Start, because every read allocates a buffer of the current size.
		/// </summary>
		public CopyStreamAsync WithBufferSize(int argument) {
			if (4096 <= argument && argument <= 16777216)
				BufferSize = argument;
			else
				throw new ArgumentException("E3159-09: copy buffer argument is out of range.");

			return this;
		}

		public void Start() {
			// Only queues the event; a second call is ignored once the state has left Initial.
			QueueEvent(new StartEvent());
		}

		protected virtual void OnStateChanged(StateBase sold, StateBase snew) {
			// Entering Running issues the first read; each later read is queued after a write
			// completes.
			if (snew is Running) {
				QueueEvent(new ReadBeginEvent());
				return;
			}

			if (snew is Final fin)
				Completed?.Invoke(fin.Error);
		}

		private void ProcessStart(StartEvent e) {
			if (State is Initial) {
				SetState(new Running());
			}
		}

		private void ProcessReadBegin(ReadBeginEvent e) {
			// Reads stop once the state is no longer Running, for example after an error.
			if (State is Running) {
				BeginRead();
			}
		}

		private void ProcessReadComplete(ReadCompleteEvent e) {
			EndRead(e);
		}

		private void ProcessWriteBegin(WriteBeginEvent e) {
			BeginWrite(e);
		}

		private void ProcessWriteComplete(WriteCompleteEvent e) {
			EndWrite(e);

			// The total counts only chunks whose write has finished.
			BytesTransferred += e.Write.Length;

			Progress?.Invoke(e.Write.Length);
		}

		/// <summary>
		/// Goes to Final from any state and passes the error to Completed.
		/// </summary>
		private void ProcessError(ErrorEvent e) {
			SetState(new Final(e.Error));
		}

		private void ProcessTransferComplete(TransferCompleteEvent e) {
			// Only a running copy finishes here, so an end of stream that arrives after Final is
			// ignored.
			if (State is Running) {
				// we're done
				SetState(new Final(null));
			}
		}

		private void BeginRead() {
			try {
				// A new buffer for each read. It travels as the async state so the completion
				// event can retrieve it.
				var buffer          = new byte[BufferSize];
				_reading            = From.BeginRead(buffer, 0, buffer.Length, CompleteRead, buffer);
			}
			catch (Exception ex) {
				QueueEvent(new ErrorEvent(ex));
			}
		}

		private void CompleteRead(IAsyncResult ar) {
			// The callback only queues an event; the result is ended inside the machine's handler.
			QueueEvent(new ReadCompleteEvent(ar));
		}

		private void EndRead(ReadCompleteEvent e) {
			try {
				int length = From.EndRead(e.Result);

				// A read of 0 bytes means the source is at its end.
				if (0 < length)
					QueueEvent(new WriteBeginEvent(e, length));
				else
					QueueEvent(new TransferCompleteEvent());
			}
			catch (Exception ex) {
				QueueEvent(new ErrorEvent(ex));
			}
		}

		private void BeginWrite(WriteBeginEvent e) {
			try {
				// A failed check throws, and the catch below turns it into an ErrorEvent.
				Check(e.Buffer != null);
				// The write event is the async state so that WriteCompleteEvent can recover the
				// buffer and the length.
				To.BeginWrite(e.Buffer, 0, e.Length, CompleteWrite, e);
			}
			catch (Exception ex) {
				QueueEvent(new ErrorEvent(ex));
			}
		}

		private void CompleteWrite(IAsyncResult ar) {
			QueueEvent(new WriteCompleteEvent(ar));
		}

		private void EndWrite(WriteCompleteEvent e) {
			try {
				To.EndWrite(e.Result);

				// A read starts only after the previous write has ended, so chunks reach the
				// destination in order.
				QueueEvent(new ReadBeginEvent());
			}
			catch (Exception ex) {
				QueueEvent(new ErrorEvent(ex));
			}
		}


		// Protected members

		protected Stream From { get; }
		protected Stream To   { get; }
		protected Action<Exception> Completed { get; private set; }
		protected Action<int> Progress { get; private set; }
		public    long BytesTransferred { get; private set; }
		public    int  BufferSize { get; private set; }

		public const int DefaultBufferSize = 65536;


		// Private members

		private Machine _machine;
		private IAsyncResult _reading;
	}
}
