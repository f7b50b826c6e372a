/*
 * Adds an event-driven state machine on top of the base layer. A private Machine starts in
 * Initial, and typed handlers are registered with AddHandler. Events enter through QueueEvent, and
 * transitions made with SetState are logged when the state or event flags are on, then passed to
 * OnStateChanged. The constructor registers a DisposeEvent handler that moves the server to Final.
 */
using System;

using Common;

namespace Communication.Server.HTTP.Implementation.Server
{
	public abstract class HttpServer01State : HttpServer00Abstract
	{
		#region State management
		private readonly Machine _machine;
		#endregion

		public HttpServer01State()
		{
			_machine = new Machine(this);
			AddHandler<DisposeEvent>(ProcessDispose);
		}

		/// <summary>
		/// The guard keeps a repeated DisposeEvent from setting Final a second time.
		/// </summary>
		private void ProcessDispose(DisposeEvent e) { if(!(State is Final)) SetState(new Final()); }

		/// <summary>
		/// Logs the error as a warning first, then queues an ErrorEvent for the state machine to
		/// handle.
		/// </summary>
		protected void QueueErrorEvent(Exception error)
		{
			Warning("W4085-02: HTTP server error [" + error.GetType().Name + "]: " + error.Message, error);
			QueueEvent(new ErrorEvent(error));
		}

		#region Event processing guards

		protected void ReportUnhandledEvent(object e)
		{
			Warning("W2543-04: HTTP server [" + this + "] unhandled event [" + e + "] in state [" + State + "].");
		}

		/// <summary>
		/// With inside true this throws unless an event is being processed, and with false it
		/// throws if one is.
		/// </summary>
		protected void ValidateEventProcessing(bool inside)
		{
			if(_machine.IsProcessing != inside) throw new InvalidOperationException("W2643-08: [" + this + "] must" + (inside ? "" : " not") + " be in event-processing.");
		}
		#endregion

		#region State handling

		private class Machine : EventStateMachine<object, StateBase>
		{
			private readonly HttpServer01State _parent;
			public Machine(HttpServer01State parent) : base(new Initial())
			{
				_parent = parent;
			}

			protected override void OnBeforeEventProcess(object e)
			{
				base.OnBeforeEventProcess(e);
			}

			protected override void OnAfterEventProcess(object e)
			{
				base.OnAfterEventProcess(e);
				if(_parent.ShowEvents) Log.Debug("[{0,-30}] state [{1,-40}] ----- [{2}]", _parent, State, e);
			}

			protected override void OnAfterStateChange(StateBase sold, StateBase snew)
			{
				base.OnAfterStateChange(sold, snew);
				if(_parent.ShowState || _parent.ShowEvents) Log.Debug("[{0,-30}] state [{1,-40}] ====> [{2}]", _parent, sold, snew);

				// Called after the transition is logged, so overrides run with the new state
				// already in place.
				_parent.OnStateChanged(sold, snew);
			}
		}

		protected virtual void OnStateChanged(StateBase sold, StateBase snew)
		{
		}

		#region Event processing management
		protected void AddHandler<E>(Action<E> a) => _machine.AddHandler(a);

		/// <summary>
		/// Returns the same event object, so the caller can keep a reference to it, for example to
		/// read Results from a GetHandlerMappingsEvent.
		/// </summary>
		protected E QueueEvent<E>(E e) { _machine.QueueEvent(e); return e; }
		#endregion

		protected void SetState(StateBase snew) => _machine.SetState(snew);

		protected override StateBase State => _machine.State;
		protected bool IsProcessing => _machine.IsProcessing;
		#endregion
	}
}
