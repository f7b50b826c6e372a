/*
 * Keeps loaded sessions in a map keyed by session identifier bytes and implements lookup, add and
 * remove as handlers on the state machine. A lookup reads the map first and, on a miss, asks
 * CreateForLoad for a session and caches whatever it returns. An add caches the given session
 * unless its identifier is already present. The waitable handlers pass any exception to Complete,
 * while remove logs its failures as warnings. Writes to the map take its lock, and TryGetSession
 * locks for its read as well. Disposing queues a purge that unloads each cached session.
 */
using System;
using System.Collections.Generic;
using Common;
using Communication.Interfaces;

namespace Communication.Server.HTTP.Implementation.Manager
{
	public abstract class WebSessionManager02Cache : WebSessionManager01State
	{
		private readonly Dictionary<byte[], IWebBrowserSession> _map;

		/// <summary>
		/// A private event, queued only by Dispose and registered in the constructor.
		/// </summary>
		private class PurgeCacheEvent : EventBase
		{
		}

		protected WebSessionManager02Cache()
		{
			// ByteArrayComparer makes two arrays with the same bytes find the same entry; the
			// default comparer would match byte arrays only by reference.
			_map =
				new Dictionary<byte[], IWebBrowserSession>(
					new ByteArrayComparer());

			AddHandler<PurgeCacheEvent>(
				ProcessPurgeCache);
		}

		protected override void ProcessLookup(LookupEvent e)
		{
			var error = (Exception)null;

            var session = ((IWebBrowserSession)null);

            var sessionkey =
                e.SessionKey;

			try
			{
				// With the default CreateForLoad returning null, an unknown key completes with a
				// null Result and no error.
				if( ( session = TryGetSession( sessionkey ) ) == null )
				{
					session = CreateForLoad(
						sessionkey );

					if( session != null )
					{
						// AddSession may swap in an already cached session with the same
						// identifier, so Result gets the instance held in the map.
						AddSession(
							ref session );
					}
				}

				e.Result =
					session;
			}
			catch(Exception ex)
			{
				error = ex;
			}

			// Complete runs on both paths, receiving null on success or the caught exception.
			e.Complete(error);
		}

		protected override void ProcessSessionAdd(SessionAddEvent e)
		{
			var error = (Exception)null;

			var session = e.Session;

			try
			{
				if (session != null)
				{
					AddSession(
						ref session);

					e.Result = session;
				}
				else
				{
					// A null session is reported to the waiter through Complete as an
					// ArgumentException, not thrown to the machine.
					throw new ArgumentException(
						"E2622-22: web session required.");
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}

			e.Complete(error);
		}

		/// <summary>
		/// Removal is not waitable, so failures can only be logged.
		/// </summary>
		protected override void ProcessSessionRemove(SessionRemoveEvent e)
		{
			try
			{
                RemoveSession( e.Session );
			}
			catch (Exception ex)
			{
				Warning(
					"W2238-01: failed to remove session:\n" +
					ex.ToSummaryString());
			}
        }

        private void ProcessPurgeCache(PurgeCacheEvent e)
        {
            // Unloads the sessions but leaves them in the map.
            foreach (var session in _map.Values)
                session.Unload();
        }

        protected IWebBrowserSession TryGetSession(byte[] sessionkey)
        {
            var session = (IWebBrowserSession)null;

            lock (_map)
            {
                _map.TryGetValue(
                    sessionkey,
                    out session);
            }
            return session;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The purge is queued as an event rather than run here, so it goes through the machine
            // like any other handler.
            QueueEvent(new PurgeCacheEvent());
        }

        /// <summary>
        /// Locks the map only while writing to it, so it must run only inside event processing. On
        /// a duplicate identifier the caller's reference is replaced by the cached session, and the
        /// new one is never added.
        /// </summary>
        private void AddSession(
            ref IWebBrowserSession session)
        {
            var csession = (IWebBrowserSession)null;

            var sessionid = session.SessionIdentifier;

            if (!_map.TryGetValue(sessionid, out csession))
            {
                lock (_map)
                {
                    _map.Add(
                        sessionid,
                        session);
                }

                TraceSessionCache(
                    "M2189-21: session " + DigestFormatter.To7String(sessionid) +
                    " [" + session + "] was added.");

                session.SessionAdded();

                OnSessionAdded(session);

            }
            else
            {
                session = csession;
            }
        }

        /// <summary>
        /// Removes only when the map holds this exact instance; a different object with the same
        /// identifier, such as an outdated reference, stays cached and a warning is logged.
        /// </summary>
        private void RemoveSession(IWebBrowserSession session)
        {
            var csession = (IWebBrowserSession)null;

            var sessionid =
                session.SessionIdentifier;

            if (_map.TryGetValue(
                    sessionid,
                    out csession) && ReferenceEquals(
                        session,
                        csession))
            {
                lock (_map)
                {
                    _map.Remove(
                        sessionid);
                }

                // The hook runs after the map entry is gone but before the session's Unload is
                // called.
                OnSessionRemoved(
                    session);

                session.Unload();

                TraceSessionCache(
                    "M2238-03: session " + DigestFormatter.To7String(sessionid) +
                    " was unloaded.");
            }
            else
            {
                Warning(
                    "W2238-02: bad session argument.");
            }
        }
    }
}
