using System;

namespace Security.Principals
{
    /// <summary>
    /// A principal known by name only: no certificate and no key.
    /// </summary>
    public class BasicPrincipal : ISecurityPrincipal
    {
        public BasicPrincipal(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public override string ToString() => GetType().Name + "(" + Name + ")";

        public string Name { get; }

        public string KeyID => null;

        public bool IsTrustedName => false;

        public ICertificate Certificate => null;

        public object GetService(Type serviceType) => serviceType != null && serviceType.IsInstanceOfType(this) ? this : null;
    }
}
