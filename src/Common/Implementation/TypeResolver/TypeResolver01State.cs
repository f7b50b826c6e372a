using System;

namespace Common.Implementation.TypeResolver
{
	/// <summary>
	/// Class implemementing resolver state machine capabilities.
	/// </summary>
	internal abstract class TypeResolver01State : TypeResolver00Abstract
	{
		/// <summary>
		/// State machine class.
		/// </summary>
		private class Machine : EventStateMachine<object, ResolverState>
		{
			private readonly TypeResolver01State _parent;

			/// <summary>
			/// Initialize instance.
			/// </summary>
			/// <param name="parent"></param>
			public Machine(TypeResolver01State parent) : base(new Initial())
			{
				this._parent = parent;
			}

			/// <summary>
			/// Callback after state change.
			/// </summary>
			/// <param name="sold"></param>
			/// <param name="snew"></param>
			protected override void OnAfterStateChange(ResolverState sold, ResolverState snew)
			{
				// The base callback runs before logging and before the parent's hook, so the new
				// state is already current when the parent reacts.
				base.OnAfterStateChange(sold, snew);

				if (_parent.ShowEvents || _parent.ShowState)
					Log.Highlight("[{0,-30}] state [{1,-40}] ====> [{2}]", _parent, sold, snew);

				// Subclasses drive the load sequence from this hook by queueing follow-up events.
				_parent.OnStateChanged(sold, snew);
			}

			/// <summary>
			/// Callback after event process.
			/// </summary>
			/// <param name="e"></param>
			protected override void OnAfterEventProcess(object e)
			{
				base.OnAfterEventProcess(e);
				if (_parent.ShowEvents)
					Log.Debug("[{0,-30}] state [{1,-40}] ----- [{2}]", _parent, this.State, e);
			}
		}

		private readonly Machine _machine;

		/// <summary>
		/// Enqueue an event for processing in state machine.
		/// </summary>
		/// <typeparam name="E"></typeparam>
		/// <param name="e"></param>
		/// <returns></returns>
		protected E QueueEvent<E>(E e) { _machine.QueueEvent(e); return e; }

		/// <summary>
		/// Add a handler for a given event.
		/// </summary>
		/// <typeparam name="E"></typeparam>
		/// <param name="action"></param>
		protected void AddHandler<E>(Action<E> action) { _machine.AddHandler(action); }

		/// <summary>
		/// Current state.
		/// </summary>
		protected override ResolverState State => _machine.State;

		/// <summary>
		/// Set new state of state machine.
		/// </summary>
		/// <param name="snew"></param>
		protected void SetState(ResolverState snew) => _machine.SetState(snew);

		/// <summary>
		/// Initialize this instance.
		/// </summary>
		public TypeResolver01State()
		{
			// The machine must exist before any handler is added, and subclass constructors add
			// theirs after this one.
			_machine = new Machine(this);
			AddHandler<ApplyCompleteEvent>(ProcessApplyComplete);
		}

		/// <summary>
		/// Callback after state changes.
		/// </summary>
		/// <param name="sold"></param>
		/// <param name="snew"></param>
		protected virtual void OnStateChanged(ResolverState sold, ResolverState snew) { }

		private void ProcessApplyComplete(ApplyCompleteEvent e)
		{
			// Only Applying advances to Ready; an ApplyCompleteEvent in any other state is
			// ignored.
			if (this.State is Applying) SetState(new Ready());
		}
	}
}
