/*
 * Defines the event messages a synchronizer host receives through QueueEvent. SynchronizerEvent
 * subclasses carry the synchronizer they are addressed to, and CollectionEvent subclasses carry
 * the collection. The concrete classes add no data, so their type alone tells the host which case
 * it is handling. For example, SynchronizerCollection.Start queues one SynchronizerStartEvent per
 * synchronizer, and Validate queues a CollectionLoadedEvent.
 */
using Common.Collections;
using Common;

namespace DORLERIA.Namespaces
{
	public abstract class SynchronizerHostEvent
	{
		public override string ToString() => GetType().Name;
	}

	public abstract class SynchronizerEvent : SynchronizerHostEvent
	{
		public readonly Interfaces.ISynchronizer SY; // The synchronizer message is addressed to.

		public SynchronizerEvent(Interfaces.ISynchronizer sy)
		{
			SY = sy;
		}

		/// <summary>
		/// A null SY concatenates as an empty string, giving for example
		/// "SynchronizerStartEvent()".
		/// </summary>
		public override string ToString() => base.ToString() + "(" + SY?.ToString() + ")";
	}

	internal class SynchronizerStartEvent : SynchronizerEvent
	{
		public SynchronizerStartEvent(Interfaces.ISynchronizer sy) : base(sy) { }
	}

	internal class SynchronizerStopEvent : SynchronizerEvent
	{
		public SynchronizerStopEvent(Interfaces.ISynchronizer sy) : base(sy) { }
	}

	internal class SynchronizerLoadedEvent : SynchronizerEvent
	{
		public SynchronizerLoadedEvent(Interfaces.ISynchronizer sy) : base(sy) { }
	}

	internal class SynchronizerTerminatedEvent : SynchronizerEvent
	{
		public SynchronizerTerminatedEvent(Interfaces.ISynchronizer sy) : base(sy) { }
	}

	internal class CollectionEvent : SynchronizerHostEvent
	{
		public readonly Interfaces.ISynchronizerCollection C; // The collection the event is addressed to.
		public CollectionEvent(Interfaces.ISynchronizerCollection c) { C = c; }
	}

	internal class CollectionLoadedEvent : CollectionEvent
	{
		public CollectionLoadedEvent(Interfaces.ISynchronizerCollection c) : base(c) { }
	}
}
