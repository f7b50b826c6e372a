using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Stateful;
using DORLERIA.Extensions;
using DORLERIA.Changes;

namespace DORLERIA.Namespaces
{
	/// <summary>
	/// Holds synchronizers keyed by name and moves through initial, started and stopped; once
	/// stopped, adding a new name throws.
	/// </summary>
	internal class SynchronizerCollection : ISynchronizerCollection
	{
		public ISynchronizerHost Host { get; }
		public string[] Path { get; }
		public IEnumerable<ISynchronizer> Synchronizers => _dict.Values;

		private readonly Dictionary<string, ISynchronizer> _dict;

		private enum SCState
		{
			initial,
			started,
			stopped
		}
		private SCState _state;
		private bool _loaded; // True if the collection is loaded.

		public SynchronizerCollection(ISynchronizerHost host, IEnumerable<string> path)
		{
			Host = host;
			Path = path.ToArray();
			_dict = new Dictionary<string, ISynchronizer>();
		}

		public override string ToString() => GetType().Name + "(" + Path.ToPath() + ")";

		protected void Warning(string message) => Log.Warning("{0}", message);

		public void Add(ISynchronizer sy)
		{
			// A synchronizer whose name is already present is ignored, so the first one added
			// under a name stays.
			if (!_dict.TryGetValue(sy.Name, out var _))
			{
				switch(_state)
				{
					case SCState.initial:
					case SCState.started:
						break;
					default:
						throw new InvalidOperationException("E2466-10: SYNC cannot add synchronizer in state [" + _state.ToString() + "].");
				}
				// In initial or started state, synchronizers can be added.
				_dict.Add(sy.Name, sy);
				// A synchronizer added after Start is started directly here, because Start only
				// queues start events for those already present.
				if (_state == SCState.started)
				{
					sy.Start();
				}
			}
			else
			{
				// Do nothing (we could replace too).
			}
		}

		public void Start()
		{
			// Events are collected first and queued after the state change, so the collection
			// already reports started when the host handles them.
			Queue<SynchronizerEvent> scheduled = new Queue<SynchronizerEvent>();
			// Calling Start a second time, or after Stop, queues nothing.
			if (_state == SCState.initial)
			{
				foreach (var it in _dict.Values)
				{
					scheduled.Enqueue(new SynchronizerStartEvent(it));
				}
				SetState(SCState.started);
			}
			while(scheduled.Any())
			{
				Host.QueueEvent(scheduled.Dequeue());
			}
		}

		public void Stop()
		{
			// Stop has no guard on the current state, so it can also be reached straight from
			// initial.
			SetState(SCState.stopped);
		}

		/// <summary>
		/// Returns true if all child synchronizers are in a loaded state.
		/// </summary>
		/// <returns></returns>
		private bool IsLoaded() => _dict.Values.All(e => e.IsLoaded);

		// Called by Synchronizer watcher after a Child SY received a notification of load / unload event.
		// Here loaded means both loaded and vertified etc.
		public void Validate()
		{
			bool loaded = IsLoaded();
			// An event is queued only when the state flips to loaded; a flip back to unloaded only
			// clears the flag. With no synchronizers, All is true, so an empty collection counts
			// as loaded.
			if (loaded != _loaded)
			{
				_loaded = loaded;
				if (_loaded)
				{
					Host.QueueEvent(new CollectionLoadedEvent(this));
				}
			}
		}

		// Called by Synchronizer host during change push...
		public void Push(ChangeSet cset)
		{
			foreach (var it in _dict.Values)
			{
				it.Push(cset);
			}
		}

		private void SetState(SCState snew)
		{
			if (_state != snew)
			{
				_state = snew;
				switch(_state)
				{
					// Only the move to stopped has a side effect: the host is told about every
					// synchronizer.
					case SCState.stopped:
						foreach(var it in _dict.Values)
						{
							Host.ReportSynchronizerStopping(it);
						}
						break;
					default:
						break;
				}
			}
		}
	}
}
