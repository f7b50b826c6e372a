/*
 * Lays the base of a web session manager built as an event-driven state machine, with nested state
 * and event classes, abstract hooks that derived layers fill in, and virtual extension points that
 * have default behaviour. Lookup and add events are waitable and carry a Result set by their
 * handler, while expiry and removal events carry only a session. The extension points either do
 * nothing, return null or throw, so a subclass must override the ones it relies on, such as the
 * SAD validator or the request-based persist handlers. The trace helpers log only when their
 * per-topic trace flags are on. The two explicit interface members forward session callbacks to
 * the abstract scheduling and expiry hooks.
 */
using System;
using System.Web;
using Common;
using Communication.Diagnostics;
using Communication.Interfaces;
using Communication.Server.HTTP.Messages;
using Security;

namespace Communication.Server.HTTP.Implementation.Manager
{
    /// <summary>
    /// Implementation of WEB Session Manager.
    /// </summary>
    public abstract class WebSessionManager00Abstract :
        IWebSessionManagerToSession
    {
        #region STATES

        /// <summary>
        /// Base of all manager states; ToString gives the runtime class name, so state traces print
        /// names such as "Initial".
        /// </summary>
        protected abstract class StateBase
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Starting state; the state layer hands a new instance to its machine's base constructor.
        /// </summary>
        protected class Initial : StateBase
        {
        }

        #endregion

        #region EVENTS

        protected abstract class EventBase
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Base of events that their handler finishes by calling Complete, with null or the caught
        /// exception, as the cache layer does for lookup and add.
        /// </summary>
        protected abstract class WaitableEventBase : WaitableEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Asks for the session of SessionKey; the handler stores the cached or freshly loaded
        /// session in Result, or null when neither exists.
        /// </summary>
        protected class LookupEvent : WaitableEventBase
        {
            public readonly byte[] SessionKey;
            public IWebBrowserSession Result;

            public LookupEvent(byte[] sessionkey)
            {
                SessionKey = sessionkey;
            }
        }

        /// <summary>
        /// Asks to cache Session; Result receives the instance that ends up in the map, which is
        /// the already cached one when the identifier is a duplicate.
        /// </summary>
        protected class SessionAddEvent : WaitableEventBase
        {
            public readonly IWebBrowserSession Session;
            public IWebBrowserSession Result;

            public SessionAddEvent(IWebBrowserSession session)
            {
                Session = session;
            }
        }

        /// <summary>
        /// Queued by the timer layer when a session's idle timer fires; it is not waitable, so the
        /// sender gets no result.
        /// </summary>
        protected class SessionExpiredEvent : EventBase
        {
            public readonly IWebBrowserSession Session;

            public SessionExpiredEvent(IWebBrowserSession session)
            {
                Session = session;
            }
        }

        /// <summary>
        /// Asks to drop Session from the cache; ToString appends the session so event traces show
        /// which one was removed.
        /// </summary>
        protected class SessionRemoveEvent : EventBase
        {
            public readonly IWebBrowserSession Session;

            public override string ToString()
            {
                return base.ToString() + "(" + Session + ")";
            }

            public SessionRemoveEvent(IWebBrowserSession session)
            {
                Session = session;
            }
        }

        #endregion

        #region Abstract memebrs

        /// <summary>
        /// The timer layer seals this to its own scheduler instance.
        /// </summary>
        protected abstract TimerScheduler Scheduler
        {
            get;
        }

        /// <summary>
        /// The state layer registers these four handlers with its machine in its constructor, so
        /// they run during event processing.
        /// </summary>
        protected abstract void ProcessLookup(
            LookupEvent e);

        protected abstract void ProcessSessionAdd(
            SessionAddEvent e);

        protected abstract void ProcessSessionExpired(
            SessionExpiredEvent e);

        protected abstract void ProcessSessionRemove(
            SessionRemoveEvent e);

        /// <summary>
        /// The authentication layer implements this by unwrapping the argument until a principal is
        /// found.
        /// </summary>
        public abstract ISecurityPrincipal GetClientIdentity(object argument);

        /// <summary>
        /// The timer layer logs this value with a seconds suffix and uses it as the delay for every
        /// expiry timer.
        /// </summary>
        public abstract double SessionIdleTimeout
        {
            get;
            set;
        }

        protected abstract IWebBrowserSession CreateSession(byte[] id);

        protected abstract void ScheduleExpiration(
            IWebBrowserSession session);

        protected abstract void ReportExpired(
            IWebBrowserSession session);

        #endregion

        #region Abstract extension point members

        /// <summary>
        /// Supplies a session for a key that is not cached; the default null makes a lookup miss
        /// complete with a null Result and cache nothing.
        /// </summary>
        protected virtual IWebBrowserSession CreateForLoad(byte[] id)
        {
            return null;
        }

        /// <summary>
        /// Reached from GetClientIdentity for SessionAuthenticationData arguments, so without an
        /// override any such argument makes identity resolution throw.
        /// </summary>
        protected virtual ISecurityPrincipal ValidateSessionAuthenticationData(
            SessionAuthenticationData sad)
        {
            throw new NotSupportedException(
                "E2195-20: [" + this +
                "] does not support SAD, override [ValidateSessionAuthenticationData].");
        }

        /// <summary>
        /// The item persist hooks do nothing or return null unless a subclass overrides them.
        /// </summary>
        protected virtual void OnPersistItem(
            IWebBrowserSession session,
            String key,
            object value)
        {
        }

        protected virtual Object OnPersistLookup(
            IWebBrowserSession session,
            String key)
        {
            return null;
        }

        /// <summary>
        /// Called by the cache layer after a session enters or leaves the map; the default does
        /// nothing.
        /// </summary>
        protected virtual void OnSessionAdded(
            IWebBrowserSession session)
        {
        }

        protected virtual void OnSessionRemoved(
            IWebBrowserSession session)
        {
        }

        /// <summary>
        /// Both request-based persist handlers throw InvalidOperationException unless overridden.
        /// </summary>
        protected virtual SessionManagerWriteResponse OnPersistWrite(
            SessionManagerWriteRequest request)
        {
            throw new InvalidOperationException(
                "E2395-13: session manager [" + this +
                "] method [OnPersistWrite] not supported.");
        }

        protected virtual SessionManagerLookupResponse OnPersistLookup(
            SessionManagerLookupRequest request)
        {
            throw new InvalidOperationException(
                "E2395-14: session manager [" + this +
                "] method [OnPersistLookup] not supported.");
        }

        #endregion

        #region Properties

        /// <summary>
        /// Resolved from ObjectFactory on every access rather than stored; the conversion layer
        /// uses it to serialize session items.
        /// </summary>
        protected ISessionDataSerializer SessionDataSerializer
        {
            get
            {
                return
                    ObjectFactory.GetService<ISessionDataSerializer>();
            }
        }

        protected virtual bool IsPersistSupported
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Read from WebSessionSettings on each access; the timer layer copies it into its idle
        /// timeout once, at construction.
        /// </summary>
        public double DefaultSessionTimeout
        {
            get
            {
                return WebSessionSettings.DefaultSessionTimeout;
            }
        }

        #endregion

        #region Tracers

        /// <summary>
        /// Each trace property checks its flag on every read, so toggling a flag takes effect at
        /// the next call.
        /// </summary>
        protected virtual bool Verbose
        {
            get
            {
                return
                    ClassTrace.IsTraceEnabled(
                        typeof(WebSessionLifeCycleTraceFlag));
            }
        }

        protected virtual bool ShowEvents
        {
            get
            {
                return
                    ClassTrace.IsTraceEnabled(
                        typeof(WebSessionEventsTraceFlag));
            }
        }

        protected virtual bool ShowState
        {
            get
            {
                return
                    ClassTrace.IsTraceEnabled(
                        typeof(WebSessionStateTraceFlag));
            }
        }

        protected virtual bool ShowAuthentication
        {
            get
            {
                return
                    ClassTrace.IsTraceEnabled(
                        typeof(WebSessionAuthenticationTraceFlag));
            }
        }

        protected virtual bool ShowIO
        {
            get
            {
                return
                    ClassTrace.IsTraceEnabled(
                        typeof(WebSessionIOTraceFlag));
            }
        }

        protected virtual bool ShowDatabase
        {
            get
            {
                return
                    ClassTrace.IsTraceEnabled(
                        typeof(WebSessionDatabaseTraceFlag));
            }
        }

        /// <summary>
        /// Logs only when life-cycle tracing is on; the class name is padded to 30 characters so
        /// the log columns line up.
        /// </summary>
        protected virtual void Trace(
            string format,
            params object[] args)
        {
            if (Verbose)
                Log.Debug(
                    "[" +
                    GetType().Name.PadRight(30) +
                    "] " + format,
                    args);
        }

        protected void Warning(string message)
        {
            Log.Warning("{0}", message);
        }

        protected void TraceAuthentication(
            string message)
        {
            if (ShowAuthentication)
                Log.Debug(
                    "[{0,-30}] {1}",
                    this,
                    message);
        }

        /// <summary>
        /// Unlike the other trace helpers, this forwards every message without checking a trace
        /// flag.
        /// </summary>
        protected void TraceSessionCache(
            string message)
        {
            Log.Forward(
                "{0}",
                message);
        }

        #endregion

        #region Service class members

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Subclasses put their cleanup in Dispose(bool); the cache layer uses it to queue a purge.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion

        #region IWebSessionManagerToSession Members

        /// <summary>
        /// These explicit members let a session request rescheduling or report its own expiry
        /// without the protected hooks being exposed on the class.
        /// </summary>
        void IWebSessionManagerToSession.ScheduleExpiration(
            IWebBrowserSession session)
        {
            ScheduleExpiration(
                session);
        }

        void IWebSessionManagerToSession.ReportExpired(
            IWebBrowserSession session)
        {
            ReportExpired(
                session);
        }

        #endregion
    }
}
