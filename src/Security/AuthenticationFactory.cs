/*
 * Builds authentication contexts and credential validators that share one service provider and an
 * optional requestor object, which is handed to each context it creates. Client and server
 * contexts created without an explicit identity get the local principal from the provider through
 * GetPrincipal. The provider must therefore supply an ISecurityPrincipal, or creation fails. The
 * static server overload takes a protocol terminal and uses no factory state.
 */
using Common;
using Security.Authentication;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Authentication;
using Security.Methods.Passwords;
using System;

namespace Security
{
    public class AuthenticationFactory
    {
        private readonly IServiceProvider _sp;
        private readonly Object _requestor;

        /// <param name="requestor">Something to identify the factory being use. Administers can investigate the object to find cause of authentication failure.</param>
        public AuthenticationFactory(IServiceProvider sp, Object requestor = null)
        {
            // A null provider is rejected at construction, so the instance methods can use _sp
            // without checks; the requestor may stay null.
            _sp = sp ?? throw new ArgumentNullException();
            _requestor = requestor;
        }
        public IAuthenticationContext2 CreatePlainTextAuthentication()
        {
            return new PlainTextPasswordAuthentication(_sp, _requestor);
        }
        public IAuthenticationCredentialValidator CreatePlainTextPasswordValidator(String password)
        {
            return new PlainTextPasswordValidator(password);
        }
        public IAuthenticationContext2 CreateClient() => new ClientAuthenticationContext(_sp, GetPrincipal(), _requestor);
        public IAuthenticationContext2 CreateServer() => new ServerAuthenticationContext(_sp, GetPrincipal(), _requestor);
        public IAuthenticationContext2 CreateServer(ISecurityPrincipal serveridentity) => new ServerAuthenticationContext(_sp, serveridentity, _requestor);
        /// <summary>
        /// No provider or requestor is available here, so null and the terminal go to a different
        /// ServerAuthenticationContext constructor.
        /// </summary>
        public static IAuthenticationContext2 CreateServer(ISecurityProtocolTerminal protocol) => new ServerAuthenticationContext(null, protocol);
        private ISecurityPrincipal GetPrincipal()
        {
            // A failed lookup throws SecurityServiceUnavailableException with code E2033-01 and
            // the provider's text, instead of returning null.
            if (!_sp.TryGetService<ISecurityPrincipal>(out var principal)) throw new SecurityServiceUnavailableException($"E2033-01: service provider [{_sp}] does not support [{nameof(ISecurityPrincipal)}].");
            return principal;
        }
    }
}
