using System;

using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.KeyStores
{
    /// <summary>
    /// Opens key stores: the configuration of the parameters names the implementation and the storage,
    /// the storage gives the catalog, and the store loads its keys from it.
    /// </summary>
    public class KeyStoreFactory
    {
        /// <exception cref="KeyStoreConfigurationException">the configuration names no usable implementation or storage.</exception>
        public IKeyStore CreateKeyStore(KeyStoreParameters ksp)
        {
            if (ksp == null)
            {
                throw new ArgumentNullException(nameof(ksp));
            }
            var configuration = ksp.Configuration;
            if (!configuration.IsOperational)
            {
                throw new KeyStoreConfigurationException($"E2142-38: key store configuration [{configuration.Name}] is not operational.");
            }

            var store = Activator.CreateInstance(configuration.Implementation) as KeyStore ??
                throw new KeyStoreConfigurationException($"E2142-39: [{configuration.Implementation}] is no key store.");
            var storage = Activator.CreateInstance(configuration.Storage) as ISecurityStorage ??
                throw new KeyStoreConfigurationException($"E2142-40: [{configuration.Storage}] is no security storage.");

            var catalog = storage.OpenCatalog(new CatalogOpenParameters(ksp));
            store.Open(ksp, catalog);
            return store;
        }
    }
}
