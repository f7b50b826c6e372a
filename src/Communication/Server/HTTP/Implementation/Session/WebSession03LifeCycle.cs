/*
 * Tracks a session's creation time, its expiration time and the holds that keep it alive.
 * Acquiring a hold, releasing one and adding to the TTL are queued as events, so the hold set and
 * expiration time change only inside state-machine handlers. An expiry notice that arrives while
 * any hold exists reschedules expiration instead of reporting the session expired. Releasing the
 * last hold queues a keep-alive, which reschedules expiration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Interfaces;
namespace Communication.Server.HTTP.Implementation.Session
{
	public abstract class WebSession03LifeCycle : WebSession02Services
	{
		private class Hold : IWebBrowserSessionHold { }
		private readonly IWebSessionManager _manager;
		private readonly IWebSessionManagerToSession _sessionmanager;
		private readonly HashSet<IWebBrowserSessionHold> _holds;

		private DateTime _expirationtime;
		private DateTime _creationtime;
		public sealed override DateTime CreationTime { get => _creationtime; set => throw new InvalidOperationException (); }
		public sealed override DateTime ExpirationTime { get => _expirationtime; set => throw new InvalidOperationException ("E2813-01: WEB session expiration-time cannot be assigned."); }
		public sealed override IWebSessionManager Manager => _manager;
		protected sealed override IWebSessionManagerToSession SessionManager => _sessionmanager;

		public WebSession03LifeCycle (IWebSessionManager manager)
		{
			_manager = manager;
			// The manager must also implement IWebSessionManagerToSession, or this cast throws
			// during construction.
			_sessionmanager = (IWebSessionManagerToSession) manager;
			_holds = new HashSet<IWebBrowserSessionHold> ();
			_creationtime = DateTime.UtcNow;
			AddHandler<AcquireHoldEvent> (ProcessAcquireHold);
			AddHandler<ReleaseHoldEvent> (ProcessReleaseHold);
			AddHandler<IncrementTtlEvent> (ProcessIncrementTtl);
		}
		public IWebBrowserSessionHold AcquireHold ()
		{
			AcquireHoldEvent e;
			// Waits for the handler to create and register the hold, and checks that the event
			// succeeded before reading Result.
			QueueEvent (e = new AcquireHoldEvent ()).Wait ().ValidateSuccess ();
			return e.Result;
		}
		public void ReleaseHold (IWebBrowserSessionHold hold) => QueueEvent (new ReleaseHoldEvent (hold));
		public void IncrementTtl (Double argument) => QueueEvent (new IncrementTtlEvent (argument));
		protected override void ProcessKeepAlive (KeepAliveEvent e) => ScheduleExpiration ();
		protected sealed override void ProcessExpired (ExpiredEvent e)
		{
			if (_holds.Any ())
			{
				ScheduleExpiration ();
			}
			else
			{
				SessionManager.ReportExpired (Session);
			}
		}
		protected override void ProcessUnload (UnloadEvent e) => QueueEvent (new DisposeEvent ());
		private void ProcessAcquireHold (AcquireHoldEvent e)
		{
			e.Result = new Hold ();
			_holds.Add (e.Result);
			e.Complete (null);
		}
		private void ProcessReleaseHold (ReleaseHoldEvent e)
		{
			_ = _holds.Remove (e.Hold);
			if (!_holds.Any ())
			{
				// cannot call SessionManager.ReportExpired() here due to lock conflict
				_ = QueueEvent (new KeepAliveEvent ());
			}
		}
		private void ProcessIncrementTtl (IncrementTtlEvent e) => UpdateExpirationTime (e.TTL);
		private void ScheduleExpiration ()
		{
			UpdateExpirationTime ();
			SessionManager.ScheduleExpiration (Session);
		}
		/// <summary>
		/// The expiration time only moves later, never earlier. For example, IncrementTtl(60) sets
		/// a goal one minute from now, which replaces the current expiration only if that is
		/// earlier. Zero or negative values fall back to InitialSessionTimeout.
		/// </summary>
		private void UpdateExpirationTime (Double argument = 0)
		{
			if (argument <= 0)
			{
				argument = InitialSessionTimeout;
			}
			DateTime goal = DateTime.UtcNow.AddSeconds (argument);
			if (_expirationtime < goal)
			{
				_expirationtime = goal;
			}
		}
	}
}
