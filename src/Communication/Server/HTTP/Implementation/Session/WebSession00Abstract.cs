/*
 * Declares the abstract base of the web session hierarchy: logging helpers, abstract lifecycle
 * handlers and properties that derived layers implement, and nested types for session states and
 * for the events queued into the session's state machine. States form a class hierarchy so that
 * code can test a category, such as anonymous, authenticated or terminal, rather than an exact
 * class. Events carry their inputs as fields. Waitable events derive from WaitableEvent, so a
 * caller can block until a handler completes them. How much is logged depends on three trace flags
 * checked through ClassTrace.
 */
using System;
using Common;
using Communication.Diagnostics;
using Communication.Interfaces;
using Security;
namespace Communication.Server.HTTP.Implementation.Session
{
	public abstract partial class WebSession00Abstract
	{
		/// <summary>
		/// Trace writes only when the verbose flag is on, and prefixes the message with this
		/// session's ToString padded to 30 characters.
		/// </summary>
		protected void Trace (String message)
		{
			if (Verbose) Log.Debug ("[{0,-30}] {1}", this, message);
		}

		/// <summary>
		/// Status always logs: at verbose severity when the verbose flag is on, and at debug
		/// severity otherwise.
		/// </summary>
		protected void Status (String message)
		{
			Log.CreateDebug ().WithSeverity (Verbose ? LogSeverity.verbose : LogSeverity.debug).WithHeader ("{0}", message).Submit ();
		}
		protected void Warning (String message, params Object[] data)
		{
			Log.CreateWarning ().WithHeader (message).WithData (data).Submit ();
		}
		/// <summary>
		/// The base version rejects every authentication argument, so a derived session must
		/// override it to accept any.
		/// </summary>
		protected virtual Object ValidateAuthentication (Object argument) => throw new ArgumentException ($"E2195-16: [{this}] authentication argument [{argument}] was not accepted.");
		/// <summary>
		/// This is sealed, so every session prints as its type name, sequence number and the
		/// To7String form of its identifier, and the trace and log helpers all show that text.
		/// </summary>
		public sealed override String ToString () => $"{GetType ().Name}({Sequence.ToString ()}, {SessionIdentifier.To7String ()})";
		protected abstract void ProcessUpgrade (UpgradeEvent e);
		protected abstract void ProcessDowngrade (DowngradeEvent e);
		protected abstract void ProcessUpgradeComplete (UpgradeCompleteEvent e);
		protected abstract void ProcessKeepAlive (KeepAliveEvent e);
		protected abstract void ProcessExpired (ExpiredEvent e);
		protected abstract void ProcessUnload (UnloadEvent e);
		protected virtual void OnItemChanged (String key, Object value) { }
		public abstract Object Authentication { get; }
		public abstract DateTime CreationTime { get; set; }
		public abstract DateTime ExpirationTime { get; set; }
		public abstract String ID { get; }
		public abstract ISecurityPrincipal HostIdentity { get; }
		public abstract IWebSessionManager Manager { get; }
		public abstract SessionManifest Manifest { get; }
		public abstract Object PhysicalAddress { get; }
		protected abstract IWebBrowserSession Session { get; }
		protected abstract IWebSessionManagerToSession SessionManager { get; }
		public abstract ISecurityPrincipal Principal { get; }
		protected abstract Int32 Sequence { get; }
		public abstract Byte[] SessionIdentifier { get; }
		public abstract String UPN { get; }
		public abstract Object GetItem (String key);
		/// <summary>
		/// This timeout is in seconds. UpdateExpirationTime uses it whenever it is given no
		/// positive value, and derived sessions may override the default.
		/// </summary>
		public virtual Double InitialSessionTimeout => WebSessionSettings.DefaultSessionTimeout;
		public abstract Object GetService (Type stype);
		public abstract void SetItem (String key, Object obj);
		protected virtual Boolean ShowEvents => ClassTrace.IsTraceEnabled (typeof (WebSessionEventsTraceFlag));
		protected virtual Boolean ShowState => ClassTrace.IsTraceEnabled (typeof (WebSessionStateTraceFlag));
		protected virtual Boolean Verbose => ClassTrace.IsTraceEnabled (typeof (WebSessionVerboseTraceFlag));
		/// <summary>
		/// This is the root of all session states. A state that does not override Code reports
		/// None, and ToString gives the class name shown in state-change logs.
		/// </summary>
		public abstract class SessionState
		{
			public virtual SessionStateCode Code => SessionStateCode.None;
			public override String ToString () => GetType ().Name;
		}
		/// <summary>
		/// Every state below this class counts as anonymous for IsAnonymous and carries the
		/// IIdleSessionState marker.
		/// </summary>
		public abstract class AnonymousSessionState : SessionState, IIdleSessionState { }
		public abstract class AcceptManifestSessionState : AnonymousSessionState { }
		public class InitialSessionState : AcceptManifestSessionState { }
		public class LoadPendingSessionState : AcceptManifestSessionState { }
		public class BlankSessionState : AcceptManifestSessionState { }
		public class ReadySessionState : AnonymousSessionState, IIdleSessionState { }
		public abstract class FailedSessionState : AnonymousSessionState { }
		public class PairingSessionState : SessionState
		{
			public override SessionStateCode Code => SessionStateCode.Pairing;
		}
		/// <summary>
		/// Authenticated states need non-null authentication data at construction. Their
		/// ITriggerStateChanged marker makes OnStateChanged call OnTriggerStateChanged when one is
		/// entered.
		/// </summary>
		public abstract class AuthenticatedSessionState : SessionState, ITriggerStateChanged, ILongTermSessionState, IIdleSessionState, IInvalidateTargetOnEntryOrExit
		{
			public override SessionStateCode Code => SessionStateCode.Authenticated;
			public SessionAuthenticationData SAD { get; }
			protected AuthenticatedSessionState (SessionAuthenticationData sad) => SAD = sad ?? throw new ArgumentNullException ();
		}
		/// <summary>
		/// When the session is in any terminal state other than Disposing, ProcessDispose completes
		/// a dispose request at once with ObjectDisposedException.
		/// </summary>
		public abstract class TerminalSessionState : SessionState { }
		public class ExpiredSessionState : TerminalSessionState { }
		protected class UpgradeSessionState : SessionState { }
		protected class IdentifiedSessionState : AuthenticatedSessionState
		{
			public IdentifiedSessionState (SessionAuthenticationData sad) : base (sad) { }
		}
		protected class ManifestNotFoundSessionState : FailedSessionState { }
		protected abstract class SessionEvent
		{
			public override String ToString () => GetType ().Name;
		}
		/// <summary>
		/// Waitable events let a caller queue the event and Wait on it until the handler calls
		/// Complete.
		/// </summary>
		protected abstract class SessionWaitableEvent : WaitableEvent
		{
			public override String ToString () => GetType ().Name;
		}
		protected class RequestedNameEvent : SessionEvent
		{
			public readonly String RequestedName;
			public RequestedNameEvent (String name) => RequestedName = name;
			public override String ToString () => $"{base.ToString ()}({RequestedName})";
		}
		protected class UpgradeCompleteEvent : SessionEvent
		{
			public readonly Exception Error;
			public readonly SessionAuthenticationData SAD;
			public UpgradeCompleteEvent (SessionAuthenticationData sad, Exception error)
			{
				SAD = sad;
				Error = error;
			}
		}
		protected class KeepAliveEvent : SessionEvent { }
		protected class ExpiredEvent : SessionEvent { }
		protected class DisposeEvent : SessionWaitableEvent { }
		protected class DisposedEvent : SessionWaitableEvent { }
		protected class ServiceProviderEvent : SessionEvent
		{
			public readonly Type Type;
			public readonly Object Service;
			public ServiceProviderEvent (Type type, Object service)
			{
				Type = type;
				Service = service;
			}
			/// <summary>
			/// Prints (null) when no service object was supplied.
			/// </summary>
			public override String ToString () => $"{GetType ().Name}({Type.Name} => {Service ?? "(null)"})";
		}
		protected abstract class ErrorEvent : SessionEvent
		{
			public readonly Exception Error;

			public ErrorEvent (Exception error)
			{
				Error = error;
			}

		}
		protected class EventProcessingErrorEvent : ErrorEvent
		{
			public readonly Object E;
			public EventProcessingErrorEvent (Exception error, Object e)
				: base (error)
			{
				E = e;
			}
		}
		protected class PersistErrorEvent : ErrorEvent
		{
			public PersistErrorEvent (Exception error)
				: base (error)
			{
			}
		}
		protected class SynchronizeEvent : SessionWaitableEvent
		{
			public readonly Action Action;
			public SynchronizeEvent (Action action) => Action = action;
			public override String ToString () => GetType ().Name;
		}
		protected class AcquireHoldEvent : SessionWaitableEvent
		{
			/// <summary>
			/// The handler sets this before completing the event, and AcquireHold reads it after
			/// Wait returns.
			/// </summary>
			public IWebBrowserSessionHold Result;
		}
		protected class ReleaseHoldEvent : SessionEvent
		{
			public readonly IWebBrowserSessionHold Hold;
			public ReleaseHoldEvent (IWebBrowserSessionHold hold) => Hold = hold;
		}
		protected class IncrementTtlEvent : SessionEvent
		{
			public readonly Double TTL;
			public IncrementTtlEvent (Double ttl) => TTL = ttl;
		}
		protected class UpgradeEvent : SessionWaitableEvent
		{
			public readonly String UPN;
			public readonly Object Authentication;
			public UpgradeEvent (String upn, Object autharg)
			{
				UPN = upn;
				Authentication = autharg;
			}
		}
		protected class DowngradeEvent : SessionWaitableEvent
		{
		}
		protected class AddedToManagerEvent : SessionEvent { }
		protected class ManifestEvent : SessionEvent
		{
			public readonly SessionManifest Manifest;
			public ManifestEvent (SessionManifest m) => Manifest = m;
		}
		protected class AttachEvent : SessionEvent
		{
			public readonly Object Service;
			public AttachEvent(Object service)
			{
				Service = service;
			}
		}
		protected class PrepareForLoadEvent : SessionEvent { }
		protected class PersistSessionEvent : SessionEvent { }
		protected class AcquirePrincipalEvent : SessionWaitableEvent { }
		protected class UnloadEvent : SessionEvent { }
		/// <summary>
		/// The placeholder records its creation time in UTC and reports expired once strictly more
		/// than ItemRefreshTimeout seconds have passed. For example, if that setting were 30,
		/// IsExpired would be false at exactly 30 seconds and true just after.
		/// </summary>
		protected class UnmatchedItemPlaceholder
		{
			readonly DateTime _t0;
			public Boolean IsExpired => (DateTime.UtcNow - _t0).TotalSeconds > WebSessionSettings.ItemRefreshTimeout;
			public UnmatchedItemPlaceholder () => _t0 = DateTime.UtcNow;
		}
	}
}
