/*
 * Supplies idle expiry: it owns the timer scheduler and the idle timeout, which starts at
 * DefaultSessionTimeout. ScheduleExpiration sets a per-session timer that queues a
 * SessionExpiredEvent, and the handler asks the session whether it has expired and, if so, queues
 * its removal. ReportExpired lets a session queue its own removal directly.
 */
using System;
using Common;
using Communication.Interfaces;

namespace Communication.Server.HTTP.Implementation.Manager
{
	public abstract class WebSessionManager03Timers : WebSessionManager02Cache
	{
		private readonly TimerScheduler _scheduler;

		private double _sessionidletimeout;

		protected WebSessionManager03Timers()
		{
			_scheduler =
				new TimerScheduler();

			_sessionidletimeout =
				DefaultSessionTimeout;
		}

		protected sealed override TimerScheduler Scheduler
		{
			get
			{
				return _scheduler;
			}
		}

		public sealed override double SessionIdleTimeout
		{
			get
			{
				return
					_sessionidletimeout;
			}
			set
			{
				SetSessionIdleTimeout(
					value);
			}
		}

		protected override void ScheduleExpiration(
			IWebBrowserSession session)
		{
			// The timer callback only queues an event, so the expiry itself is handled during
			// event processing like any other event.
			Scheduler.SetTimeout(
				session,
				SessionIdleTimeout,
				() => QueueEvent(new SessionExpiredEvent(session)));
		}

		protected override void ReportExpired(
			IWebBrowserSession session)
		{
			QueueEvent(new SessionRemoveEvent(session));
		}

		protected sealed override void ProcessSessionExpired(SessionExpiredEvent e)
		{
			var session = e.Session;

			try
			{
				// A false result means the session stays cached and no removal is queued.
				if (session.SessionExpired())
				{
					QueueEvent(
						new SessionRemoveEvent(
							session));
				}
				else
				{
					// The session was rescheduled for expiration inside its notification handler
					// so we keep its reference for the future expiration notifications.
				}
			}
			catch (Exception ex)
			{
				Warning(
					"W2238-03: WEB session expiration error:\n" +
					ex.ToSummaryString());
			}
		}

		private void SetSessionIdleTimeout(double value)
		{
			// Only a changed value is stored and logged; for example, setting 1200 again logs
			// nothing, while changing it to 900 logs "900.000s".
			if (_sessionidletimeout != value)
			{
				_sessionidletimeout = value;

				Log.Debug(
					"{0}",
					"M2239-04: WEB manager session-idle timeout adjusted to " +
					SessionIdleTimeout.ToString("0.000") + "s.");
			}
		}
	}
}
