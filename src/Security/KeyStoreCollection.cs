/*
 * Caches key store providers by label, opening each one on its first lookup from a per-label copy
 * of the shared parameters. All map changes happen under one lock, so concurrent lookups for the
 * same label receive the same provider. Unload removes and disposes a provider only if it is the
 * one currently mapped to its label. Dispose disposes every mapped provider and empties both
 * collections.
 */
using Common;
using Security.Exceptions;
using Security.Interfaces.KeyStores;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Security
{
    public class KeyStoreCollection : IKeyStoreManager, IDisposable
    {
        private readonly Object _lockobj = new Object();
        private readonly KeyStoreParameters _ksp;
        private readonly HashSet<IKeyStoreProvider> _stores;
        private readonly Dictionary<String, IKeyStoreProvider> _labelmap;

        protected Object Lock => _lockobj;
        public KeyStoreParameters Parameters => _ksp;

        public KeyStoreCollection(KeyStoreParameters ksp)
        {
            _ksp = ksp;
            _stores = new HashSet<IKeyStoreProvider>();
            _labelmap = new Dictionary<String, IKeyStoreProvider>();
        }
        public void Dispose()
        {
            lock (Lock)
            {
                foreach (var store in _labelmap.Values) store.Dispose();
                _labelmap.Clear();
                _stores.Clear();
            }
        }
        public IKeyStoreProvider Lookup(String label, Boolean create = true, Object password = null)
        {
            IKeyStoreProvider store = null;
            lock (Lock)
            {
                if (!_labelmap.TryGetValue(label, out store))
                {                    
                    // The clone keeps the label and password overrides out of the shared
                    // parameters; a null password falls back to the configured one.
                    var kparam = _ksp.Clone();
                    kparam.Label = label;
                    kparam.Password = password ?? kparam.Password;
                    
                    try
                    {
                        // The store is opened while the lock is held, so a slow open blocks other
                        // lookups and unloads until it finishes.
                        store = new KeyStores.KeyStoreFactory().CreateKeyStore(kparam);
                    }
                    catch (Exception ex)
                    {
                        // The error names the label, prefixed by the configured path when one is
                        // set, and wraps the original exception.
                        var unqualified = kparam.Path == null ? label : kparam.Path + "/" + label;
                        throw new KeyStoreOpenException($"E2060-16: key store configuration {_ksp.Configuration.Name.Quote()} failed to open {unqualified.Quote()}.", ex);
                    }

                    _stores.Add(store);
                    _labelmap.Add(label, store);
                }
            }
            return store;
        }
        public void Unload(IKeyStoreProvider store)
        {
            IKeyStoreProvider maybe = null;
            lock (Lock)
            {
                if (_labelmap.TryGetValue(store.Label, out maybe))
                {
                    // If the label now maps to a different instance, the passed provider is left
                    // in place and not disposed.
                    if (store == maybe)
                    {
                        _labelmap.Remove(maybe.Label);
                        _stores.Remove(maybe);
                    }
                    else maybe = null;
                }
            }

            // Disposal runs outside the lock, so a slow Dispose does not block other callers.
            maybe?.Dispose();
        }
    }
}
