/*
 * Keeps notification receivers grouped by user name and instance, and forwards anchor-key
 * notifications to them in batches. SendNotification only records which receivers each anchor key
 * should reach. A timer tick, queued as an event on the StatefulObject, takes all pending anchors
 * under the lock and forwards each key to its receivers outside the lock. It then schedules the
 * next tick. SyncRoot guards both dictionaries.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Common;
using Common.Stateful;
using Common.Diagnostics;

using DRATAVEL.Data;
using DRATAVEL.Diagnostics;

namespace DRATAVEL.Network
{
	internal sealed class NotificationManager : StatefulObject, INotificationManager
	{
		private bool Verbose => ClassTrace.IsTraceEnabled(typeof(DRATAVELNotificationManagerTraceFlag));
		protected override bool ShowEvents => Verbose;
		private TimerScheduler Scheduler { get; }
		private readonly object SyncRoot = new object();

		public NotificationManager()
		{
			_id = ObjectNumberFactory.GetNextID();

			_notificationreceivers = new Dictionary<string, UserEntry>();
			// The comparer decides how byte-array keys match, rather than array reference, so
			// notifications for one anchor key are meant to share one pending entry.
			_pendinganchors = new Dictionary<byte[], AnchorEntry>(new ByteArrayComparer());
			Scheduler = new TimerScheduler();

			AddHandler<TickEvent>(ProcessTick);

			// The first tick is scheduled at construction; each tick then schedules the next one.
			ScheduleTick();
		}

		public override string ToString() => GetType().Name + "(" + _id + ")";

		/////////////////////////////////////////////////////////////
		// dispose pattern:

		protected override void Dispose(bool disposing)
		{
			lock (SyncRoot)
			{
				_notificationreceivers.Clear();
				_pendinganchors.Clear();
			}
			Scheduler.Dispose();
			base.Dispose(disposing);
		}

		/////////////////////////////////////////////////////////////
		// INotificationManager actions:

		void INotificationManager.RegisterReceiver(INotificationReceiver receiver)
		{
			lock (SyncRoot)
			{
				var key = GetKey(receiver);
				var ue = GetEntry(key, true);

				// Receivers are keyed by instance within a user, so a second receiver with the
				// same instance replaces the first.
				ue.Receivers[receiver.Instance] = receiver;

				Trace(Verbose, "M4552-11: CUBE notification receiver registered.");
			}
		}

		void INotificationManager.CloseReceiver(INotificationReceiver receiver)
		{
			lock (SyncRoot)
			{
				var ue = GetEntry(receiver.UserName, false);
				if (ue != null)
				{
					// Only the receiver itself is removed, not one that replaced it under its instance.
					if (ue.Receivers.TryGetValue(receiver.Instance, out INotificationReceiver current) && current == receiver && ue.Receivers.Remove(receiver.Instance))
					{
						Trace(Verbose, "M4552-11: CUBE notification receiver removed.");
					}
				}
			}
		}

		void INotificationManager.SendNotification(NotificationIndication indication)
		{
			lock (SyncRoot)
			{
				// The anchor entry is created even when no recipient has a registered receiver;
				// the next tick then clears that empty entry.
				var ae = GetAnchorEntry(indication.AnchorKey);

				foreach (var r in indication.Recipients)
				{
					var ue = GetEntry(r.UserName, false);
					if (ue != null)
					{
						// A HashSet collects the receivers, so a receiver object reached through
						// several recipients, or several sends before a tick, gets the key once
						// per tick.
						ae.Add(ue.Receivers.Values);
					}
				}
			}
		}

		private void ProcessTick(TickEvent e)
		{
			AnchorEntry[] tempa;
			lock (SyncRoot)
			{
				// Swapping the pending entries out under the lock lets new notifications gather
				// for the next tick while forwarding runs without the lock.
				tempa = _pendinganchors.Values.ToArray();
				_pendinganchors.Clear();
			}
			foreach (var ae in tempa) {
				foreach (var r in ae.Receivers)
				{
					Trace(Verbose, "M4552-12: forward notification " + ae.AnchorKey.To20String() + " to " + r.UserName.Quote() + " ...");
					try
					{
						r.ForwardNotification(ae.AnchorKey);
					}
					catch (Exception x)
					{
						// A failing receiver is logged, and the remaining receivers still get
						// their notification.
						Warning(true, "W4923-07: CUBE notification receiver error:", x);
					}
				}
			}
			// Rescheduling after forwarding means a tick cannot start while the previous one is
			// still forwarding.
			ScheduleTick();
		}

		private AnchorEntry GetAnchorEntry(byte[] anchorkey)
		{
			lock (SyncRoot)
			{
				if (!_pendinganchors.TryGetValue(anchorkey, out AnchorEntry ae))
				{
					ae = new AnchorEntry(anchorkey);
					_pendinganchors.Add(anchorkey, ae);
				}
				return ae; // assembled!
			}
		}

		/////////////////////////////////////////////////////////////
		// internals:
		
		private string GetKey(INotificationReceiver receiver) => receiver.UserName;
		/// <summary>
		/// A missing user gets a new entry when createif is true; otherwise the method returns
		/// null.
		/// </summary>
		private UserEntry GetEntry(string key, bool createif = true)
		{
			if (!_notificationreceivers.TryGetValue(key, out UserEntry ue) & createif)
			{
				ue = new UserEntry(key);
				_notificationreceivers.Add(key, ue);
			}
			return ue;
		}

		private void ScheduleTick() {
			// The callback only queues a TickEvent, so forwarding runs on the state machine's
			// event handling rather than in the timer callback.
			Scheduler.SetTimeout("tick", 1.0, () => QueueEvent(new TickEvent()));
		}

		/////////////////////////////////////////////////////////////
		
		private int _id;
		private readonly Dictionary<string, UserEntry> _notificationreceivers;
		private readonly Dictionary<byte[], AnchorEntry> _pendinganchors;

		/////////////////////////////////////////////////////////////
		// events:

		private class TickEvent : EventBase
		{
		}

		/////////////////////////////////////////////////////////////
		// nested classes:

		private class AnchorEntry
		{
			public byte[] AnchorKey { get; }
			public HashSet<INotificationReceiver> Receivers { get; }
			public AnchorEntry(byte[] anchorKey)
			{
				AnchorKey = anchorKey;
				Receivers = new HashSet<INotificationReceiver>();
			}
			public void Add(IEnumerable<INotificationReceiver> receivers)
			{
				foreach (var r in receivers)
				{
					Receivers.Add(r);
				}
			}
		}

		private class UserEntry
		{
			public string UserName { get; }
			public Dictionary<string, INotificationReceiver> Receivers { get; }
			public UserEntry(string username) {
				UserName = username;
				Receivers = new Dictionary<string, INotificationReceiver>();
			}
		}
	}
}
