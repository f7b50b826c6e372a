/*
 * Collects the settings for opening a key store around a required configuration; every other
 * property is optional and can be set.
 */
using System;

namespace Security.Interfaces.KeyStores
{
    public class KeyStoreParameters
    {
        public KeyStoreConfiguration Configuration { get; private set; }
        public string Path { get; set; }
        public string URL { get; set; }
        public string Label { get; set; }
        public string RemoteLocation { get; set; }
        public IProtectionFactory ProtectionFactory { get; set; }
        public object UserContext { get; set; }
        public object Password { get; set; }
        public bool EnableOuterProtection { get; set; }
        public object ConnectionFactory { get; set; }
        /// <exception cref="ArgumentNullException">May be thrown.</exception>
        public KeyStoreParameters(KeyStoreConfiguration configuration)
        {
            // The configuration can only be set here, and null is rejected.
            this.Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }
        public KeyStoreParameters Clone()
        {
            // MemberwiseClone is shallow, so the clone shares the configuration, password,
            // factories and user context objects with the original.
            return (KeyStoreParameters)this.MemberwiseClone();
        }
    }
}
