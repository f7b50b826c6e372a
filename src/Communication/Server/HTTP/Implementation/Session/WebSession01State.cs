/*
 * Builds the event-driven core of a session on a private state machine that starts in
 * InitialSessionState. Callers queue events, registered handlers run them, and each state change
 * is routed back through OnStateChanged. Disposal takes two steps. Dispose queues a DisposeEvent
 * and waits while the session moves to Disposing. Entering Disposing calls Dispose(true), whose
 * base version queues a DisposedEvent, and that event moves the session to Final, where the held
 * dispose requests are completed. A dispose request in any other terminal state fails at once.
 */
using System;
using Common;
namespace Communication.Server.HTTP.Implementation.Session
{
	public abstract class WebSession01State : WebSession00Abstract, IDisposable
	{
		private readonly Machine _machine;
		private readonly WaitableEventQueue<WaitableEvent> _disposers;

		protected WebSession01State ()
		{
			// This queue holds dispose events until the Final state completes them together, and
			// ProcessDispose must not complete them earlier.
			_disposers = new WaitableEventQueue<WaitableEvent> ();
			_machine = new Machine (this);
			AddHandler<DisposeEvent> (ProcessDispose);
			AddHandler<DisposedEvent> (ProcessDisposed);
			AddHandler<ErrorEvent> (ProcessError);
			// inbound
			AddHandler<SynchronizeEvent> (ProcessSynchronize);
			AddHandler<KeepAliveEvent> (ProcessKeepAlive);
			AddHandler<ExpiredEvent> (ProcessExpired);
			AddHandler<UnloadEvent> (ProcessUnload);
		}
		private class Disposing : TerminalSessionState { }
		private class Final : TerminalSessionState { }
		private void ProcessDisposed (DisposedEvent e)
		{
			// A DisposedEvent outside Disposing is ignored, so Final is reached only through the
			// dispose sequence.
			if (State is Disposing)
			{
				// DISPOSE-COMPLETED
				SetState (new Final ());
			}
		}
		private void ProcessDispose (DisposeEvent e)
		{
			try
			{
				if (State is Disposing)
				{
					// cannot return the event until FINAL, so put it in the queue; will be processed when reaching FINAL
					_disposers.Enqueue (e);
				}
				else if (State is TerminalSessionState)
				{
					// WARNING: only terminal state handles this event, like CANCEL for workflows, which prevents complete-wait deadlocks
					e.Complete (new ObjectDisposedException (ToString ()));
				}
				else
				{
					// cannot return the event until FINAL, so put it in the queue; will be processed when reaching FINAL
					_disposers.Enqueue (e);
					SetState (new Disposing ());
				}
			}
			catch (Exception ex)
			{
				// never return event as completed here!  The Final() state will do so.
				Warning ("W2794-14: WEB session dispose error [" + ex.GetType ().Name + "]:", ex);
			}
		}
		/// <summary>
		/// The base handler only logs the failure together with the current state, and derived
		/// sessions can override it to react.
		/// </summary>
		protected virtual void ProcessError (ErrorEvent e)
		{
			Log.CreateDebug ().WithSeverity (LogSeverity.warning).WithHeader ("E2161-47: WEB session [" + this + "] event [" + e?.ToString() + "] exception [" + e.Error?.GetType()?.Name + "] in state [" + State?.ToString() + "]:").WithExceptionData (e.Error).Submit ();
		}
		protected void AddHandler<T> (Action<T> a) => _machine.AddHandler<T> (a);
		public Object State => _machine.State;
		protected Boolean IsProcessing => _machine.IsProcessing;
		protected abstract void ProcessSynchronize (SynchronizeEvent e);
		protected abstract void OnTriggerStateChanged ();
		protected abstract Object LoadItem (String key);
		protected abstract void PersistItem (String key, Object item);
		protected abstract void RemoveItems (Func<Object, Boolean> selector);
		protected virtual String DebugState => State.ToString ();
		/// <summary>
		/// This blocks until the DisposeEvent is completed, either on reaching Final or at once in
		/// another terminal state.
		/// </summary>
		public void Dispose () => QueueEvent (new DisposeEvent ()).Wait ();
		protected virtual void Dispose (Boolean disposing) => QueueEvent (new DisposedEvent ());
		protected void SetState (SessionState snew) => _machine.SetState (snew);
		public Boolean IsAnonymous => State is AnonymousSessionState;
		protected virtual void OnStateChanged (SessionState sold)
		{
			if (State is ITriggerStateChanged)
			{
				OnTriggerStateChanged ();
			}
			if (State is Disposing)
			{
				InvokeDispose ();

			}
			if (State is Final)
			{
				Trace ("entering final state ...");
				// Completes every queued dispose request with no error, which releases each caller
				// blocked in Dispose.
				_disposers.Complete (null, null);
				// no further client operations just the destructor at EOL
			}
		}
		/// <summary>
		/// Returns the same event so that callers can chain Wait on it or read its results after
		/// processing.
		/// </summary>
		protected T QueueEvent<T> (T e)
		{
			_machine.QueueEvent (e);
			return e;
		}
		protected void ReportUnhandledEvent (Object e) => Log.Warning ("[{0}] unhandled event [{1}] in state [{2}].", this, e, State);
		protected void ValidateEventProcessing (Boolean inside)
		{
			// Compares the caller's expectation with the machine's IsProcessing flag, for code
			// that must run either inside or outside a handler.
			if (_machine.IsProcessing != inside) throw new InvalidOperationException ($"[{this}] must{(inside ? "" : " not")} be in event-processing.");
		}
		/// <summary>
		/// Exceptions from Dispose(true) are logged and not rethrown into the state machine.
		/// </summary>
		void InvokeDispose ()
		{
			try
			{
				Dispose (true);
			}
			catch (Exception ex)
			{
				Warning ("W2794-02: WEB session dispose error:\n" + ex.ToSummaryString ());
			}
		}
		/// <summary>
		/// Adapts the generic state machine to this session: it logs transitions and handled events
		/// when the trace flags allow, and forwards each transition to OnStateChanged.
		/// </summary>
		class Machine : EventStateMachine<Object, SessionState>
		{
			readonly WebSession01State _parent;
			public Machine (WebSession01State parent)
				: base (new InitialSessionState ())
			{
				_parent = parent;
			}
			protected override void OnBeforeEventProcess (Object e)
			{
				base.OnBeforeEventProcess (e);
			}
			protected override void OnAfterStateChange (SessionState sold, SessionState snew)
			{
				if (_parent.ShowState || _parent.ShowEvents)
				{
					Log.Pimp ("[{0,-30}] state [{1,-40}] ====> [{2}]", _parent, sold, _parent.DebugState);
				}
				_parent.OnStateChanged (sold);
			}
			protected override void OnAfterEventProcess (Object e)
			{
				base.OnAfterEventProcess (e);
				if (_parent.ShowEvents)
				{
					Log.Debug ("[{0,-30}] state [{1,-40}] ----- [{2}]", _parent, _parent.DebugState, e);
				}
			}
		}
	}
}
