/*
 * Creates principals. Certificate principals go through a replaceable static factory when one is
 * set and fall back to a standalone principal otherwise.
 */
using Security.Interfaces;
using Security.Principals;
using System;

namespace Security
{
    public static class PrincipalFactory
    {
        public static ISecurityPrincipalFactory CurrentFactory
        {
            get;set;
        }
        public static ISecurityPrincipal CreateCertificatePrincipal(IServiceProvider sp, ICertificate c)
        {
            if (CurrentFactory != null) return CurrentFactory.CreatePrincipal(sp,c);
            else return new StandalonePrincipal(sp, c);
        }
        /// <summary>
        /// Basic and anonymous principals never go through CurrentFactory.
        /// </summary>
        public static ISecurityPrincipal CreateBasicPrincipal(String name) => new BasicPrincipal(name);
        public static ISecurityPrincipal CreateAnonymousPrincipal() => new AnonymousPrincipal();
    }
}
