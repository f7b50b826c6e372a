/*
 * Moves a web session between unauthenticated and authenticated states through queued events. An
 * upgrade request switches the session into an upgrade state, starts a worker task that validates
 * the credentials and builds the authentication data block, and parks the request in a waiter
 * queue. The task reports back by queuing a completion event, which either returns the session to
 * ready with the error or installs an identified state. Waiters are released when the session
 * reaches an idle state, with an exception built from the collected upgrade errors unless the
 * session is authenticated by then. Leaving an authenticated state outside manager shutdown drops
 * every session item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Common;
using Communication.Exceptions;
using Communication.Interfaces;
using Communication.Server.Authentication;
using Security;
using Security.Interfaces.Authentication;

namespace Communication.Server.HTTP.Implementation.Session
{
    public abstract class WebSession04Authentication : WebSession03LifeCycle
    {
        /// <summary>
        /// Upgrade requests waiting on an installation in progress; they are completed together
        /// from OnSessionIdle or from a failed ProcessUpgradeComplete.
        /// </summary>
        private readonly WaitableEventQueue<UpgradeEvent> _upgradewaiters;
        /// <summary>
        /// Errors gathered by ProcessUpgrade since the last upgrade request; they become the inner
        /// errors of the exception raised when the session goes idle unauthenticated.
        /// </summary>
        private readonly List<Exception> _upgraderrors = new List<Exception>();
        private ISecurityPrincipal _hostidentity;
        private object _authentication;

        /// <summary>
        /// Falls back to the data block held by the authenticated state when no explicit
        /// authentication object is set, so it is null in any other state in that case.
        /// </summary>
        public sealed override object Authentication => _authentication ?? (State as AuthenticatedSessionState)?.SAD;
        public sealed override string UPN => GetAuthenticatedName();
        public sealed override ISecurityPrincipal HostIdentity => _hostidentity;

        public WebSession04Authentication(IWebSessionManager manager)
            : base(manager)
        {
            _upgradewaiters = new WaitableEventQueue<UpgradeEvent>();

            // Upgrading:
            AddHandler<UpgradeEvent>(ProcessUpgrade);
            AddHandler<DowngradeEvent>(ProcessDowngrade);
            AddHandler<UpgradeCompleteEvent>(ProcessUpgradeComplete);
        }

        /// <summary>
        /// Base services take priority; otherwise the current authentication object is returned
        /// when it is an instance of the requested type, e.g. a request for
        /// IAuthenticationContextCredentials yields it only if it implements that interface.
        /// </summary>
        protected override object GetServiceOverride(Type stype)
        {
            object result;
            // Handle authentication services:
            if ((result = base.GetServiceOverride(stype)) == null)
            {
                // Authentication services:
                object authentication = this.Authentication;
                if (authentication != null && stype.IsAssignableFrom(authentication.GetType()))
                    result = authentication;
                else
                    result = null;
            }

            return result;
        }

        protected sealed override void ProcessUpgrade(UpgradeEvent e)
        {
            Exception error = null;
            bool handleAsync = false;
            // Each upgrade starts with an empty list so the idle-time report covers errors from
            // this request onward.
            _upgraderrors.Clear();
            try
            {
                // Supposedly compatible upgrades merely replace existing authentication.

                if (State is AuthenticatedSessionState)
                {
                    // An already authenticated session is dropped back to ready, so the new
                    // credentials replace the old ones instead of the request failing.
                    Log.Restraint("R2270-09: TODO: is compatible credential [{0}] <---> [{1}], downgraded?", Authentication, e.Authentication);
                    SetState(new ReadySessionState());
                }

                // A blank session is promoted to ready so it can enter the upgrade path below.
                if (State is BlankSessionState)
                    SetState(new ReadySessionState());

                // A new installation starts only from ready or manifest-not-found; the work runs
                // on a separate task and comes back as an UpgradeCompleteEvent.
                if (State is ReadySessionState || State is ManifestNotFoundSessionState)
                {
                    SetState(new UpgradeSessionState());
                    new Task(() => InstallAuthentication(e.Authentication)).Start();
                }

                // Covers both an upgrade just started and one already running: the request waits
                // in the queue and is completed later, so the finally block must not complete it
                // now.
                if (State is UpgradeSessionState)
                {
                    _upgradewaiters.Enqueue(e);
                    handleAsync = true;
                }
                else if (State is AuthenticatedSessionState)
                    throw new InvalidOperationException("E2164-12: WEB session already authenticated.");
                else
                    throw new InvalidOperationException("E2164-13: WEB session [" + this + "] cannot upgrade in [" + State + "].");
            }
            catch (Exception x)
            {
                error = x;
                _upgraderrors.Add(error);
            }
            finally
            {
                // Synchronous outcomes, including thrown errors, complete the request here;
                // deferred ones are completed through the waiter queue.
                if (handleAsync == false)
                    e.Complete(error);
            }
        }

        /// <summary>
        /// Runs as an event after InstallAuthentication; it is reported as unhandled unless the
        /// session is still upgrading.
        /// </summary>
        protected override void ProcessUpgradeComplete(UpgradeCompleteEvent e)
        {
            UpgradeSessionState state;
            if ((state = State as UpgradeSessionState) != null)
            {
                // On failure the session returns to ready and the waiters are released at once
                // with the installation error.
                if (e.Error != null)
                {
                    SetState(new ReadySessionState());
                    _upgradewaiters.Complete(e.Error);
                }
                else
                    SetState(new IdentifiedSessionState(e.SAD));
            }
            else
                ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Authenticated goes back to ready, which triggers the downgrade clean-up in
        /// OnStateChanged; ready is a no-op; any other state fails the request. The request is
        /// completed in every case.
        /// </summary>
        protected override void ProcessDowngrade(DowngradeEvent e)
        {
            Exception error = null;
            try
            {
                switch (State)
                {
                    case AuthenticatedSessionState _: SetState(new ReadySessionState()); break;
                    case ReadySessionState _:         break;

                    default:
                        throw new InvalidOperationException("E2196-21: downgrade request was not processed in state [" + State + "].");
                }
            }
            catch (Exception x)
            {
                error = x;
            }
            finally
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// An error during an upgrade is logged and returns the session to ready; other states use
        /// the base handling.
        /// </summary>
        protected override void ProcessError(ErrorEvent e)
        {
            if (State is UpgradeSessionState)
            {
                var state = (UpgradeSessionState)State;

                Log.Warning("E2161-46: session [{0}] error in state [{1}]:\n{2}", this, State, e.Error.ToSummaryString());
                SetState(new ReadySessionState());
            }
            else
                base.ProcessError(e);
        }

        /// <summary>
        /// Runs on a worker task, not inside event processing. Procedure wrappers are unwrapped and
        /// the materials validated; when they carry context credentials, the remote, interacting
        /// and local principals are read from them, and the local one becomes HostIdentity. The
        /// data block is stored as the "$authentication" item.
        /// </summary>
        private void InstallAuthentication(object authentication)
        {
            SessionAuthenticationData sad = null;
            ISecurityPrincipal remote = null;
            ISecurityPrincipal delegatee = null;
            Exception error = null;
            string result;

            try
            {
                // Unwrap procedures:
                var procedure = authentication as WebAuthenticationProcedure;
                if (procedure != null)
                    authentication = procedure.Value;

                // Validate authentication materials:
                Trace("validating authentication ...");
                authentication = ValidateAuthentication(authentication);

                // Validate remote identity:
                Trace("validating remote ...");
                var credentials = authentication as IAuthenticationContextCredentials;
                if (credentials != null)
                {
                    remote = credentials.Remote;
                    delegatee = credentials.Interactor;
                    _hostidentity = credentials.Local;
                }

                // Create authentication data block:
                sad = SessionAuthenticationDataFactory.CreateFrom(authentication);

                // Store SAD in session items:
                this.SetItem("$authentication", sad);

                // Report:
                result = "session " + DigestFormatter.To7String(this.SessionIdentifier) + " authenticated " + sad.UPN.Quote(QuoteFormat.SingleQuoteEscapeDuplicate);
                if (sad.KeyID != null)
                    result += " key " + DigestFormatter.To7String(sad.KeyID);
                if (delegatee != null)
                    result += " delegate " + delegatee.Name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate);
                result += ".";

                Status("M2195-21: " + result);
            }
            catch (Exception x)
            {
                result = "WEB session " + DigestFormatter.To7String(this.SessionIdentifier) + " was unable to install authentication [" + authentication + "]";

                Warning("W2195-03: " + result + ":\n" + x.ToSummaryString(), x);

                // The failure is wrapped with the summary text and passed on as the completion
                // error.
                error = new ApplicationException(result + '.', x);
            }

            // Reached on success and failure alike, so each started installation ends through
            // ProcessUpgradeComplete; on failure sad is null.
            QueueEvent(new UpgradeCompleteEvent(sad, error));
        }

        /// <summary>
        /// Entering an idle state releases the upgrade waiters; leaving an authenticated state
        /// counts as a downgrade unless the manager is shutting down.
        /// </summary>
        protected override void OnStateChanged(SessionState sold)
        {
            base.OnStateChanged(sold);

            if (State is IIdleSessionState)
                 OnSessionIdle();

            // Downgrade detected:
            if (sold is AuthenticatedSessionState)
            {
                if (Manager.IsShutdownInProgress == false)
                    OnDowngrade();
            }
        }

        /// <summary>
        /// Waiters get null when the idle state is authenticated, otherwise a
        /// WebSessionAuthenticationException carrying a copy of the errors gathered by
        /// ProcessUpgrade.
        /// </summary>
        private void OnSessionIdle()
        {
            // We finished operation in non-authenticated state.
            var aex = State is AuthenticatedSessionState ? (Exception)null : new WebSessionAuthenticationException("E2195-17: web session upgrade unsuccessful.", _upgraderrors.ToArray());

            _upgradewaiters.Complete(aex);
        }

        /// <summary>
        /// Clears the explicit authentication object and removes all items, because the selector
        /// accepts every value; RemoveItems also clears serializable ones from storage.
        /// </summary>
        private void OnDowngrade()
        {
            // Downgrade session presentstation:
            this._authentication = null;

            // Remove items due termination of authenticated session.
            this.RemoveItems(ShouldBeRemovedOnDowngrade);
        }

        private bool ShouldBeRemovedOnDowngrade(object arg) => true;

        /// <summary>
        /// Returns the UPN of the data block only while authenticated, null otherwise.
        /// </summary>
        private string GetAuthenticatedName()
        {
            AuthenticatedSessionState authstate;
            if ((authstate = State as AuthenticatedSessionState) != null)
                return authstate.SAD.UPN;
            else
                return null;
        }
    }
}
