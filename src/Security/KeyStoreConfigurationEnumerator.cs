/*
 * Keeps a process-wide set of key store configuration types and creates fresh instances of them on
 * request. The static constructor registers four built-in types, and RegisterConfiguration can add
 * more at any time.
 */
using Security.Configuration;
using Security.Interfaces.KeyStores;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Security
{
    public static class KeyStoreConfigurationEnumerator
    {
        private static readonly Object _syncroot;
        private static readonly HashSet<Type> _types;

        static KeyStoreConfigurationEnumerator()
        {
            _syncroot = new Object();
            _types = new HashSet<Type>();

            // OOBE:
            RegisterConfiguration(typeof(DefaultLocalFileKeyStoreConfiguration));
            RegisterConfiguration(typeof(DefaultVolatileKeyStoreConfiguration));
            RegisterConfiguration(typeof(PscmLocalFileKeyStoreConfiguration));
            RegisterConfiguration(typeof(PscmVolatileKeyStoreConfiguration));
        }
        public static IEnumerable<KeyStoreConfiguration> Available
        {
            get
            {
                List<Type> types;
                // The set is copied under the lock, but instances are created lazily during
                // enumeration, so each enumeration builds new objects. A type without a public
                // parameterless constructor makes Activator throw.
                lock (_syncroot) types = _types.ToList();
                var configurations = types.Select(t => Activator.CreateInstance(t)).OfType<KeyStoreConfiguration>();
                return configurations;
            }
        }
        public static KeyStoreConfiguration Default => new DefaultLocalFileKeyStoreConfiguration();
        public static void RegisterConfiguration(Type type)
        {
            if (!typeof(KeyStoreConfiguration).IsAssignableFrom(type)) throw new ArgumentException("E2154-05: key-store configuration must derive from [KeyStoreConfiguration].");
            // Registering the same type twice has no effect, because the set ignores duplicates.
            lock (_syncroot) _types.Add(type);
        }
    }
}
