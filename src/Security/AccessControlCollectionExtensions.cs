/*
 * Extension overloads that grant access to principals. Each principal's Name goes through the
 * string Grant, so on AccessControlCollection a name that contains spaces becomes several entries.
 */
using System.Collections.Generic;

namespace Security
{
    public static class AccessControlCollectionExtensions
    {
        public static void Grant(this IAccessControlCollection acl,
            AccessMethod method,
            ISecurityPrincipal principal)
        {
            acl.Grant(method, principal.Name);
        }

        public static void Grant(this IAccessControlCollection acl,
            AccessMethod method,
            IEnumerable<ISecurityPrincipal> principals)
        {
            foreach(var user in principals)
            {
                acl.Grant(method, user.Name);
            }
        }

    }
}
