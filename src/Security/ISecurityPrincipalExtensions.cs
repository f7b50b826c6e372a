/*
 * Derives display, file and group names from a security principal and forwards key and certificate
 * access to its services. When a principal's name is not trusted, the key ID is appended in a
 * format that differs per method. Group names come from the part after the last '@' of a trusted
 * name.
 */
using Common;
using Security.Interfaces;
using Security.Interfaces.Principals;
using System;
using System.Linq;

namespace Security
{
    [IncludeType(typeof(ServiceProviderExtensions))]
    public static class ISecurityPrincipalExtensions
    {
        /// <summary>
        ///  Get the public key bit string for the indicated principal.
        /// </summary>
        /// <param name="p"> the referenced principal.
        /// <returns></returns>
        public static Key GetPublicKey(this ISecurityPrincipal p) => p.GetService<Interfaces.Certificates.ICertificateKey>().GetKey();

        /// <summary>
        ///  Get the name with expected qualifications.
        /// </summary>
        /// <param name="principal"></param>
        /// <returns></returns>
        public static String GetQualifiedName(this ISecurityPrincipal principal)
        {
            return principal.Name;
        }
        public static String GetFullName(this ISecurityPrincipal principal)
        {
            // Example: an untrusted 'svc' with key ID K gives 'svc/K'; a trusted name is returned
            // unchanged.
            if (!principal.IsTrustedName) return principal.Name + "/" + principal.KeyID;
            else return principal.Name;
        }
        public static String GetQualifiedFileName(this ISecurityPrincipal principal)
        {
            // Unlike GetFullName, this starts from the certificate UPN rather than Name and puts
            // the untrusted key ID in parentheses with no space.
            if (principal.IsTrustedName) return GetPrimaryName(principal);
            else return GetPrimaryName(principal) + "(" + principal.KeyID + ")";
        }
        public static String GetShortPrincipalName(this ISecurityPrincipal principal)
        {
            String fqn = GetPrimaryName(principal);
            // The key ID is shortened by To7String and separated from the name by a space before
            // the parenthesis.
            if (!principal.IsTrustedName) fqn = fqn + " (" + principal.KeyID.To7String() + ")";
            return fqn;
        }
        public static String GetShortKeyID(this ISecurityPrincipal principal)
        {
            // Takes the first 10 characters: a null key ID gives null, but a key ID shorter than
            // 10 characters throws ArgumentOutOfRangeException.
            return principal.KeyID?.Substring(0, 10);
        }
        public static String GetPrimaryName(this ISecurityPrincipal principal) => principal.Certificate.UPN;
        public static Boolean IsAnonymous(this ISecurityPrincipal principal)
        {
            // A principal counts as anonymous exactly when it has no certificate; GetPrimaryName
            // and GetEncodedCertificate dereference Certificate, so check this first.
            return principal.Certificate == null;
        }
        public static String GetDomainSuffix(this ISecurityPrincipal principal)
        {
            if (principal.IsTrustedName)
            {
                var split = principal.Name.Split('@');
                if (split.Length > 1)
                {
                    var derived = split.Last();
                    return derived;
                }
            }
            return null;
        }
        public static String GetPrimaryGroupName(this ISecurityPrincipal principal, String relation = "member-of")
        {
            var domain = GetDomainSuffix(principal);
            // With the default relation, domain 'b.net' gives 'member-of:b.net'; no domain suffix
            // gives null.
            if (domain != null) return relation + ":" + domain;
            else return null;
        }
        public static String GetPrimaryGroupFileName(this ISecurityPrincipal principal, String relation = "member-of")
        {
            var domain = GetDomainSuffix(principal);
            // File-name form of the same group, for example '$member-of(b.net)' for domain
            // 'b.net'.
            if (domain != null) return "$" + relation + "(" + domain + ")";
            else return null;
        }

        public static ISecurityPrincipal LoadCertificate(this ISecurityPrincipal principal, Byte[] data, Object context = null) => principal.GetService<IPrincipalCertificates>().LoadCertificate(data, context);
        public static Byte[] GetEncodedCertificate(this ISecurityPrincipal p) => p.Certificate.GetBytes();
        public static String GetDebugLineName(this ISecurityPrincipal p) => p.KeyID.To20String() + " " + p.Name;
    }
}
