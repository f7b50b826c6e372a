using Common;
using BRIVOTEC.Security.IXNETIX;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// Creates the security provider: the implementation registered with the object factory for
    /// ISecurityProvider, or else the built-in one.
    /// </summary>
    public static class SecurityFactory
    {
        public static ISecurityProvider CreateProvider()
        {
            ISecurityProvider provider;
            if (!ObjectFactory.TryCreateInstance<ISecurityProvider>(out provider))
            {
                provider = new X4036SecurityProvider();
            }
            return provider;
        }
    }
}
