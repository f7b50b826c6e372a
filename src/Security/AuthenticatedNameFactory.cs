/*
 * Maps a security principal to authenticated names. GetFirstName picks a single name: the fixed
 * anonymous name when there is no principal, a trusted name when the principal's name is trusted,
 * and an anonymous-kind name otherwise. GetNames lazily yields that first name. For trusted
 * principals it then also yields the full name and a chain of group memberships made by stripping
 * the name down domain by domain.
 */
using Common;
using Security.Tickets;
using System.Collections.Generic;
using System.Linq;

namespace Security
{
    public static class AuthenticatedNameFactory
    {
        public static AuthenticatedName GetFirstName(ISecurityPrincipal principal = null)
        {
            if (null == principal)
            {
                return CreateAnonymous();
            }
            if (principal.IsTrustedName)
            {
                return new AuthenticatedTrustedName() { Name = principal.Name };
            }
            return new AuthenticatedAnonymousName() { Name = principal.Name };
        }

        public static IEnumerable<AuthenticatedName> GetNames(ISecurityPrincipal principal)
        {
            yield return GetFirstName(principal);

            if (null != principal && principal.IsTrustedName)
            {
                yield return new AuthenticatedAnonymousName() { Name = principal.GetFullName() };

                for (var name = principal.Name;;)
                {
                    string[] parts;
                    if (NameValidation.ValidateEmailName(name))
                    {
                        parts = name.Split(new[] { '@' });
                        // Only the text after the first '@' is kept. It is then tested again on
                        // the next pass.
                        name = parts[1];
                        yield return new GroupMembership() { Name = name };
                    }
                    else if (NameValidation.ValidateHostName(name))
                    {
                        parts = name.Split(new[] { '.' });
                        // A host with only two labels is never cut further, so a bare two-label
                        // host name adds no group.
                        if (parts.Length > 2)
                        {
                            name = parts.Skip(1).ToSeparatorList(".");
                            yield return new GroupMembership() { Name = name };
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        public static AuthenticatedName CreateAnonymous()
        {
            return new AnonymousName() { Name = "anonymous" };
        }
    }
}
