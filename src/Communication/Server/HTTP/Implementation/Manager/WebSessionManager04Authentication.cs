/*
 * Resolves a client principal by unwrapping its argument step by step until it reaches an
 * ISecurityPrincipal, null, or a type it does not handle. Each pass replaces the argument with a
 * wrapped value: an authentication site gives its Authentication, context credentials their
 * Remote, a web procedure its Value and a principal session its Identity. Password credentials
 * become SAD, and SAD goes through ValidateSessionAuthenticationData. An unhandled type logs a
 * warning and yields null, and every outcome is traced when authentication tracing is on.
 */
using Communication.Interfaces;
using Communication.Server.Authentication;
using Security;
using Security.Interfaces.Authentication;

namespace Communication.Server.HTTP.Implementation.Manager
{
    public abstract class WebSessionManager04Authentication : WebSessionManager03Timers
    {
        public override ISecurityPrincipal GetClientIdentity(object argument)
        {
            var result = (ISecurityPrincipal)null;

            while (true)
            {
                // Null ends the walk, including when an unwrap step itself returns null.
                if (argument == null)
                {
                    result = null; break;
                }

                var ai = argument as ISecurityPrincipal;

                // The type checks run in this order, so an object implementing several of these
                // types is handled by the first match; a principal that is also an authentication
                // site is returned as it is.
                if (ai != null)
                {
                    result = ai;

                    break;
                }

                var acs = argument as IAuthenticationSite;

                if (acs != null)
                {
                    argument = acs.Authentication;
                }
                else
                {
                    var sad = argument as SessionAuthenticationData;

                    if (sad != null)
                    {
                        argument = ValidateSessionAuthenticationData(sad);
                    }
                    else
                    {
                        var acc = argument as IAuthenticationContextCredentials;

                        if (acc != null)
                        {
                            argument = acc.Remote;
                        }
                        else if (argument is IPasswordContextCredentials)
                        {
                            // Password credentials become SAD, which the next pass sends through
                            // ValidateSessionAuthenticationData; with the default, that throws
                            // NotSupportedException.
                            argument =
                                SessionAuthenticationDataFactory.CreateFrom(argument);
                        }
                        else
                        {
                            var wai = argument as WebAuthenticationProcedure;

                            if (wai != null)
                            {
                                argument = wai.Value;
                            }
                            else
                            {
                                var sai = argument as IAuthenticationPrincipalSession;

                                if (sai != null)
                                {
                                    argument = sai.Identity;
                                }
                                else
                                {
                                    Warning(
                                        "W2196-25: WEB session manager [" + this +
                                        "] was unable to obtain identity from [" + argument + "].");

                                    result = null; break;
                                }
                            }
                        }
                    }
                }
            }

            TraceAuthentication(
                "M2561-20: WEB session manager [" + this +
                "] accepted [" + result + "].");

            return
                result;
        }
    }
}
