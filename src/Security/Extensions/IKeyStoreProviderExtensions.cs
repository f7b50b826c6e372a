/*
 * Shortcuts that fetch the IKeyStoreInfo or IKeyStoreAttributes service from a provider through
 * GetService and forward the key-attribute query to it.
 */
using Common;
using Security.Interfaces.KeyStores;

namespace Security.Extensions
{
    public static class IKeyStoreProviderExtensions
    {
        public static Key[] GetKeysWithAttribute(this IKeyStoreProvider ksp, KeyAttribute attr) => ksp.GetService<IKeyStoreInfo>().GetKeysWithAttribute(attr);
        public static byte[] GetKeyAttribute(this IKeyStoreProvider ksp, Key kin, KeyAttribute attr) => ksp.GetService<IKeyStoreAttributes>().GetKeyAttribute(kin, attr);
    }
}
