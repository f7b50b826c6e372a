/*
 * Reads the local principal, remote principal and session info from an authentication context. It
 * returns null, instead of throwing, when the context does not implement the credentials interface
 * or offer a session service.
 */
using Common;
using Security.Interfaces;
using Security.Interfaces.Authentication;

namespace Security
{
    public static class IAuthenticationContextExtensions
    {
        public static ISecurityPrincipal GetLocal(this IAuthenticationContext2 ac) => ac is IAuthenticationContextCredentials ia ? ia.Local : null;
        public static ISecurityPrincipal GetRemote(this IAuthenticationContext2 ac) => ac is IAuthenticationContextCredentials ia ? ia.Remote : null;
        public static AuthenticationSessionInfo GetSessionInfo(this IAuthenticationContext2 ac) => ac.TryGetService(out IAuthenticationContextSession sess) ? sess.SessionInfo : null;
    }
}
