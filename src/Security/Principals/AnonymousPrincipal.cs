using System;

namespace Security.Principals
{
    /// <summary>
    /// The principal of an unauthenticated party: no name, certificate or key.
    /// </summary>
    public class AnonymousPrincipal : ISecurityPrincipal
    {
        public override string ToString() => GetType().Name;

        public string Name => null;

        public string KeyID => null;

        public bool IsTrustedName => false;

        public ICertificate Certificate => null;

        public object GetService(Type serviceType) => serviceType != null && serviceType.IsInstanceOfType(this) ? this : null;
    }
}
