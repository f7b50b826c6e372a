/*
 * Throttles request execution for one client. QueueExecute runs a context at once while fewer than
 * MaximumParallelExecute are executing, otherwise parks it in a bounded queue or refuses it.
 * ReportContext on ExecuteCompleted frees the slot and drains the queue. All collections are
 * guarded by one lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Communication.Server.HTTP.Abstract;
namespace Communication.Server.HTTP.Implementation
{
	public class HttpServerClientInfo
	{
		public String ID { get; private set; }
		public Boolean IsConnectionCountExceeded => false;
		public static Int32 MaximumParallelExecute = 10;
		public static Int32 MaximumQueueLength = 10;

		private readonly Object _lockobj = new Object ();
		private Int32 _activecount = 0;
		private readonly Queue<HttpContextLocal> _queue = new Queue<HttpContextLocal> ();
		private readonly HashSet<HttpContextLocal> _executing = new HashSet<HttpContextLocal> ();

		public HttpServerClientInfo (String id)
		{
			this.ID = id;
		}
		public void ReportContext (HttpContextLocal context, HttpServerClientEvent e)
		{
			lock (_lockobj)
			{
				switch (e)
				{
					// Created and Closed only adjust the open-connection count; they do not affect
					// execution slots.
					case HttpServerClientEvent.Created:     ++_activecount;     break;
					case HttpServerClientEvent.Closed:      --_activecount;     break;
					case HttpServerClientEvent.ExecuteRun:                      break;
					case HttpServerClientEvent.ExecuteCompleted:
						{
							_executing.Remove (context);
							// For example, with the limit 10 and 10 executing, one completion
							// leaves 9, so one queued context is dequeued and started.
							while ((_executing.Count < MaximumParallelExecute) && _queue.Any ())
							{
								ScheduleExecute (_queue.Dequeue ());
							}
							break;
						}
				}
			}
		}
		public Boolean QueueExecute (HttpContextLocal context)
		{
			lock (_lockobj)
			{
				// With throttling disabled the context still enters the executing set, so the
				// counts include it, but the limit is not checked.
				if (context.S.DisablePerClientThrottle || (_executing.Count < MaximumParallelExecute))
				{
					ScheduleExecute (context);
					return true;
				}
				else if (_queue.Count < MaximumQueueLength)
				{
					_queue.Enqueue (context);
					return true;
				}
				else
				{
					Log.Warning ("client {0} too many requests ({1}, {2}), fail busy.", ID, _executing.Count, _queue.Count);
					// False tells the caller the request was neither started nor queued.
					return false;
				}
			}
		}
		private void ScheduleExecute (HttpContextLocal context)
		{
			lock (_lockobj)
			{
				// A context that is already executing is logged and not started a second time.
				if (!_executing.Contains (context))
				{
					_executing.Add (context);
				}
				else
				{
					Log.Warning ("W4085-01: [ScheduleExecute] context is already scheduled.");
					return;
				}
			}
			// WARNING: Call the queue execute here, outside the lock scope to prevent deadlocks.
			context.S.QueueExecute (context);
		}
		public Int32 ActiveCount => _activecount;
		public Int32 QueuedCount { get { lock (_lockobj) return _queue.Count; } }
		public Int32 ExecutingCount { get { lock (_lockobj) return _executing.Count; } }
	}
}
