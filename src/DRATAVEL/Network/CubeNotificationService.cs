/*
 * Reads CUBE notification messages from a WebSocket one at a time and raises AnchorAttachment for
 * each notification indication. The listener runs on the StatefulObject event queue. Start queues
 * a StartEvent, which moves Initial to Running and begins one asynchronous read. That read's
 * continuation queues a ReceiveEvent, an ErrorEvent, or a CloseEvent for a null result. Handling a
 * ReceiveEvent queues the next StartEvent, so reads follow each other without overlapping. Close
 * and error handling move the listener to Final, which raises Closed, and Dispose cancels any
 * pending read and disposes the socket.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

using Common;
using Common.Stateful;

using Communication.Client.WebSocket;
using WebSocketMessageType = System.Net.WebSockets.WebSocketMessageType;

using Serialization.OBTANOR;

using DRATAVEL.Data;
using DRATAVEL.Serialization;

namespace DRATAVEL.Network
{
	public class CubeNotificationEventArgs : EventArgs
	{
		public byte[] AnchorKey => Indication.AnchorKey;
		public NotificationIndication Indication { get; }

		public CubeNotificationEventArgs(NotificationIndication indication)
		{
			Indication = indication;
		}
	}

	internal class CubeNotificationListener : StatefulObject, INotificationListener
	{
		protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(CubeNotificationListener));

		public event CubeNotificationEventHandler AnchorAttachment;
		public event EventHandler Closed;

		private ClientWebSocket Socket { get; }
		private CancellationTokenSource Cancel { get; }

		private ICUBEBinarySerializer Serializer => DRATAVELFactory.GetSerializer();

		/// <summary>
		/// Stays set while a ReceiveMessage call is outstanding, so a repeated StartEvent cannot
		/// start a second concurrent read on the same socket.
		/// </summary>
		private bool _isreceiving;

		public CubeNotificationListener(ClientWebSocket socket)
		{
			Socket = socket ?? throw new ArgumentNullException(nameof(socket));
			Cancel = new CancellationTokenSource();

			AddHandler<StartEvent>(ProcessStart);
			AddHandler<ReceiveEvent>(ProcessReceive);
			AddHandler<CloseEvent>(ProcessClose);
			AddHandler<ErrorEvent>(ProcessError);

			Trace(Verbose, "M4558-09: ctor [" + Socket + "].");
		}

		public override string ToString() => GetType().Name + "(" + Socket.ID + ")";
		protected override bool ShowEvents => Verbose;

		/////////////////////////////////////////////////////////////
		// public actions:

		public void Start() => QueueEvent(new StartEvent());

		/////////////////////////////////////////////////////////////
		// dispose this:

		protected override void Dispose(bool disposing)
		{
			Trace(Verbose, "M4558-11: dispose [" + Socket + "].");
			base.Dispose(disposing);

			// Cancelling the token ends a pending ReceiveAsync; when the failure wraps an
			// OperationCanceledException, ReceiveMessage turns it into a null result.
			Cancel.Cancel();
			Socket.Dispose();
		}

		protected override void OnEnterState(StateBase snew)
		{
			base.OnEnterState(snew);

			// ProcessClose and ProcessError set Final only when the listener is not already in it,
			// so Closed fires on the first move to Final; handler exceptions are logged and do not
			// stop the state change.
			if (snew is Final)
			{
				var handler = Closed;
				if (handler != null)
				{
					try
					{
						handler(this, null);
					}
					catch (Exception xh)
					{
						Warning(true, "W4923-11: CUBE notification listener unexpected:", xh);
					}
				}
			}
		}

		/////////////////////////////////////////////////////////////
		// receiver loop:

		private void ProcessStart(StartEvent e)
		{
			// A StartEvent in Initial moves to Running; in Final, or in any state other than
			// Running, it starts no read.
			if (State is Initial)
			{
				SetState(new Running());
			}
			if (State is Running && !_isreceiving)
			{
				_isreceiving = true;
				// The continuation only queues events and does not act on them. It clears the flag
				// before queueing, so the StartEvent that follows a ReceiveEvent can begin the
				// next read. A faulted task becomes an ErrorEvent; a null result from a close
				// frame or a cancelled read becomes a CloseEvent.
				ReceiveMessage().ContinueWith(t =>
				{
					_isreceiving = false;

					var xa = t.Exception;
					if (xa != null)
					{
						QueueEvent(new ErrorEvent(xa));
						return;
					}
		
					if (t.Result != null)
					{
						QueueEvent(new ReceiveEvent(t.Result));
						return;
					}

					Warning(true, "W4555-05: empty message, close!");
					QueueEvent(new CloseEvent());
				});
			}
		}

		private void ProcessReceive(ReceiveEvent e)
		{
			Trace(false, "M4922-03: receive [" + e.Response + "] ...", ObjectDebugFormatter.ToDebugString(e));

			// Control messages are dropped silently and unknown types with a warning; every case
			// then falls through to queueing a new StartEvent, which keeps the read loop going.
			switch (e.Response)
			{
			case NotificationControl _:
				// ignore control requests
				break;
			case NotificationIndication indication:
				ReceiveIndication(indication);
				break;
			default:
				Warning(true, "M4552-10: response [" + e.Response + "] was not used:", ObjectDebugFormatter.ToDebugString(e.Response));
				break;
			}

			// attempt to receive another response:
			QueueEvent(new StartEvent());
		}

		private void ProcessClose(CloseEvent e)
		{
			if (!(State is Final))
			{
				SetState(new Final());
			}
		}

		private void ProcessError(ErrorEvent e)
		{
			if (ShouldWarnOnError(e.Error))
			{
				Warning(true, "M4552-13: CUBE client notification error [" + e.Error.GetType().Name + "] in state [" + State + "]:", e.Error);
			}
			if (!(State is Final))
			{
				SetState(new Final());
			}
		}

		/// <summary>
		/// Reads one whole message in 4096-byte chunks until EndOfMessage or a close frame, then
		/// rewinds the stream and deserializes it. For example, a 10000-byte message takes reads of
		/// 4096, 4096 and 1808 bytes.
		/// </summary>
		private async Task<object> ReceiveMessage()
		{
			object result = null;
			var wasclosed = false;

			// handle the response:
			var buffer = new byte[4096];
			var content = new System.IO.MemoryStream();
			try
			{
				WebSocketReceiveResult wrr;
				do
				{
					wrr = await Socket.ReceiveAsync(new ArraySegment<byte>(buffer), Cancel.Token);
					switch (wrr.MessageType)
					{
					default:
						break;
					case WebSocketMessageType.Binary:
					case WebSocketMessageType.Text:
						// accumulate the message:
						content.Write(buffer, 0, wrr.Count);
						break;
					case WebSocketMessageType.Close:
						// most likely att reset, don't complain:
						wasclosed = true;
						break;
					}
				}
				while (!wrr.EndOfMessage && !wasclosed); // message completion
				// After a close frame any partial content is discarded and the result stays null,
				// which the continuation treats as end of stream.
				if (!wasclosed)
				{
					// attempt deserialization:
					content.Position = 0;
					result = Serializer.DeserializeFromStream<object>(content);
				}
			}
			catch (WebSocketException wx)
			{
				// A cancelled read is reported only under verbose tracing and yields null rather
				// than an error.
				if (wx.InnerException is OperationCanceledException)
				{
					Warning(Verbose, "W4553-01: notification read operation cancelled:", wx);
					result = null;
				}
				else
				{
					// Other WebSocket errors fault the task, and the continuation turns them into
					// an ErrorEvent.
					throw wx.PreserveStackTrace();
				}
			}
			finally
			{
				content.Dispose();
			}
			return result;
		}

		private void ReceiveIndication(NotificationIndication indication)
		{
			var handler = AnchorAttachment;
			if (handler != null)
			{
				handler(this, new CubeNotificationEventArgs(indication));
			}
		}

		/// <summary>
		/// Disposed-object errors are never reported. WebSocket errors are reported when the close
		/// was not graceful, or always when verbose tracing is on. Any other error is reported.
		/// </summary>
		private bool ShouldWarnOnError(Exception error)
		{
			switch (error)
			{
			case ObjectDisposedException _:
				return false;
			case WebSocketException wx:
				return !wx.WasGraceful || Verbose;
			default:
				return true;
			}
		}

		/////////////////////////////////////////////////////////////
		// states:

		private class Connecting : StateBase
		{
		}

		private class Running : StateBase
		{
		}

		/////////////////////////////////////////////////////////////
		// events:

		private class StartEvent : EventBase
		{
		}

		private class ErrorEvent : EventBase
		{
			public Exception Error { get; }
			public ErrorEvent(Exception error)
			{
				// The event stores what PruneToSignificant returns, not the raw task exception.
				Error = error.PruneToSignificant();
			}
		}

		private class ReceiveEvent : EventBase
		{
			public object Response { get; }
			public ReceiveEvent(object response)
			{
				Response = response;
			}
		}

		private class CloseEvent : EventBase
		{
		}
	}
}
