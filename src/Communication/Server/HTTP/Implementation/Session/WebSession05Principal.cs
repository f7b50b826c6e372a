/*
 * Exposes the client principal of an authenticated session, resolved lazily through the session
 * manager and reset whenever the session moves into or out of an authenticated state, so a
 * principal is not carried across such a change. It also answers ISecurityPrincipal service
 * requests, but only while authenticated.
 */
using System;

using Communication.Interfaces;
using Security;

namespace Communication.Server.HTTP.Implementation.Session
{
    public abstract class WebSession05Principal : WebSession04Authentication
    {
        private Lazy<ISecurityPrincipal> _principal;

        public sealed override ISecurityPrincipal Principal => _principal.Value;

        public WebSession05Principal(IWebSessionManager manager)
            : base(manager)
        {
            Reset();
        }

        protected override void OnStateChanged(SessionState sold)
        {
            base.OnStateChanged(sold);

            var authbefore = sold is AuthenticatedSessionState;
            var authafter = State is AuthenticatedSessionState;
            // A move between two authenticated states, or between two unauthenticated ones, keeps
            // the cached principal.
            if (authbefore != authafter)
                Reset();
        }

        protected override object GetServiceOverride(Type stype)
        {
            // Handle principal services:
            object result;
            if ((result = base.GetServiceOverride(stype)) == null)
            {
                if (stype == typeof(ISecurityPrincipal))
                {
                    if (State is AuthenticatedSessionState)
                        result = Principal;
                }
            }
            return result;
        }

        private void Reset()
        {
            _principal = new Lazy<ISecurityPrincipal>(() => GetPrincipal());
        }

        /// <summary>
        /// Asks the manager only when authenticated; unauthenticated sessions resolve to null.
        /// </summary>
        private ISecurityPrincipal GetPrincipal()
        {
            var result = State is AuthenticatedSessionState ? Manager.GetClientIdentity(this) : null;
            return result;
        }
    }
}
